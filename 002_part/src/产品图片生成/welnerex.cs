/*
 * Holds the local scheme model for template-based image generation, stored as JSON, plus
 * logic-only helpers. Reading runs FromJson, then Prenormalize on the raw JObject, which moves
 * legacy keys, reshapes template items and defaults whitelist. It then deserializes into the typed
 * model, skipping member errors, replaces null lists and normalizes each SchemeTemplate. Writing
 * runs ToJson, which first copies each template's fields into its wire fields. Runnable, ForSlot
 * and ByGroup pick enabled templates by Order, optionally checking files on disk or an output's
 * group list. WELNEREXSync compares a local and a server scheme, and WELNEREXAiClean reduces AI
 * replies to a title or keyword text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Localization;
namespace 产品图片生成
{
    // ═══════════════════════════════════════════════════════════════
    //  模板方案模型 + 纯函数工具集合
    //  ─────────────────────────────────────────────────────────────
    //  ▸ 纯逻辑，不依赖界面控件
    // ═══════════════════════════════════════════════════════════════
    /// <summary>本地 welnerex.json 模型</summary>
    public class WELNEREX
    {
        public const string SCHEMA = "pod.welnerex/1";
        /// <summary>三套模板集合</summary>
        public static readonly string[] TEMPLATE_SETS = { "产品生成", "意向图", "基础模板" };
        [JsonProperty("schema")] public string Schema = Strings.SCHEMA;
        [JsonProperty("scheme_id")] public long SchemeId;
        [JsonProperty("uid")] public long Uid;
        [JsonProperty("legacy_layout")] public bool LegacyLayout;
        [JsonProperty("scheme_key")] public string SchemeKey = "";
        [JsonProperty("name")] public string Name = "";
        [JsonProperty("cplb")] public string ProductCategory = "";
        [JsonProperty("cpmc")] public string ProductName = "";
        [JsonProperty("cpdm")] public string ProductCode = "";
        [JsonProperty("bx")] public string Variant = "";
        [JsonProperty("mbml")] public string TemplateCategory = "";
        [JsonProperty("tpl_root")] public string TplRoot = "";
        [JsonProperty("source")] public string Source = Strings.SOURCE_DEFAULT;
        /// <summary>
        /// Compared by WELNEREXSync.Compare; equal numbers count as in sync whatever the update
        /// times say.
        /// </summary>
        [JsonProperty("version")] public int Version = 1;
        [JsonProperty("whitelist")] public bool Whitelist = true;
        [JsonProperty("templates")] public List<SchemeTemplate> Templates = new List<SchemeTemplate>();
        [JsonProperty("ignored")] public List<WELNEREXIgnored> Ignored = new List<WELNEREXIgnored>();
        [JsonProperty("outputs")] public List<WELNEREXOutput> Outputs = new List<WELNEREXOutput>();
        [JsonProperty("warnings")] public List<string> Warnings = new List<string>();
        [JsonProperty("created_at")] public string CreatedAt = "";
        /// <summary>
        /// Parsed with DateTime.TryParse in Compare; when versions differ and either side fails to
        /// parse, the result is Conflict.
        /// </summary>
        [JsonProperty("updated_at")] public string UpdatedAt = "";
        [JsonProperty("updated_by")] public string UpdatedBy = "";
        /// <summary>
        /// These three are neither written by ToJson nor read by FromJson, so a Clone comes back
        /// with them at their defaults.
        /// </summary>
        [JsonIgnore] public string RawJson = "";
        [JsonIgnore] public long ServerSchemeId;
        [JsonIgnore] public int ServerVersion;
        /// <summary>启用模板按 Order 升序</summary>
        [JsonIgnore]
        public IEnumerable<SchemeTemplate> Enabled
        {
            // Deferred query: each enumeration re-reads Templates, so later edits show up; OrderBy
            // is stable, so equal Order values keep list order.
            get { return Templates.Where(t => t.Enabled).OrderBy(t => t.Order); }
        }
        /// <summary>
        /// 返回启用且文件存在的模板（按 Order）；
        /// 启用但文件缺失的放进 missingInScheme。
        /// </summary>
        public List<SchemeTemplate> Runnable(string root, out List<SchemeTemplate> missingInScheme)
        {
            // Disabled templates go in neither list. A template counts as missing when its trimmed
            // file name is blank or no file exists at root combined with it; a null root combines
            // as an empty string, leaving the name relative to the working directory.
            var ok = new List<SchemeTemplate>();
            missingInScheme = new List<SchemeTemplate>();
            foreach (var t in Templates.OrderBy(x => x.Order))
            {
                if (!t.Enabled) continue;
                var rel = (t.TemplateFileName ?? "").Trim();
                bool exists = rel.Length > 0 && System.IO.File.Exists(System.IO.Path.Combine(root ?? "", rel));
                if (!exists) missingInScheme.Add(t);
                else ok.Add(t);
            }
            return ok;
        }
        /// <summary>某图位允许的 PSD（按输出定义反查 WELNEREXOutput.groups）</summary>
        public List<SchemeTemplate> ForSlot(string slotLabel, string root = null)
        {
            // Label match ignores case and takes the first output with that label; an unknown
            // label yields an empty list, not null.
            var o = Outputs.FirstOrDefault(x => string.Equals(x.Label, slotLabel, StringComparison.OrdinalIgnoreCase));
            if (o == null) return new List<SchemeTemplate>();
            // Without a root the enabled list is used as is; with one, templates whose files are
            // missing are dropped and the missing list is discarded.
            var src = root == null ? Enabled.ToList() : Runnable(root, out _);
            // Group membership here uses the list's default, case-sensitive string equality, while
            // ByGroup ignores case.
            return src.Where(t => o.Groups.Contains(t.Group)).ToList();
        }
        public List<SchemeTemplate> ByGroup(string group)
        {
            // Case-insensitive group match over enabled templates, kept in Order, with no file
            // check.
            return Enabled.Where(t => string.Equals(t.Group, group, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        /// <summary>规范键：品类、产品代码、变体按分隔符连接</summary>
        public static string MakeKey(string productCategory, string cpdm, string bx)
        {
            // Null parts become empty, so the key always has three parts and two separators; e.g.
            // ("C", null, "V") gives C, an empty middle and V joined by Strings.SEP.
            return string.Join(Strings.SEP, new[] { productCategory ?? "", cpdm ?? "", bx ?? "" });
        }
        /// <summary>从目录名解析出 (客户, 产品代码)；格式不符时原样返回目录名</summary>
        public static void ParseCustomerDir(string dirName, out string kh, out string cpdm)
        {
            // Both outputs start as the whole name, so a name that does not match the pattern
            // comes back in kh and cpdm alike.
            kh = dirName ?? "";
            cpdm = dirName ?? "";
            if (string.IsNullOrEmpty(dirName)) { kh = ""; cpdm = ""; return; }
            // Expects a customer inside 【】, any text, a digit-only code in square brackets, then
            // an underscore and digits at the end; e.g. 【ABC】Widget[1024]_3 gives kh ABC and cpdm
            // 1024.
            var m = Regex.Match(dirName, @"^【(?<kh>[^】]+)】(?<dmmc>.+?)\[(?<cpdm>\d+)\]_\d+$");
            if (m.Success)
            {
                kh = m.Groups["kh"].Value.Trim();
                cpdm = m.Groups["cpdm"].Value.Trim();
            }
        }
        public static bool SameTemplateSet(string keyA, string keyB)
        {
            // A null or empty key never matches, not even another empty key.
            if (string.IsNullOrEmpty(keyA) || string.IsNullOrEmpty(keyB)) return false;
            if (string.Equals(keyA, keyB, StringComparison.OrdinalIgnoreCase)) return true;
            // One key extends the other only when followed by Strings.SEP, so X matches X+SEP+Y
            // but not XY; all comparisons ignore case.
            return keyA.StartsWith(keyB + Strings.SEP, StringComparison.OrdinalIgnoreCase)
                   || keyB.StartsWith(keyA + Strings.SEP, StringComparison.OrdinalIgnoreCase);
        }
        // ── JSON 往返 ───────────────────────────────────────────────
        private static readonly Newtonsoft.Json.JsonSerializerSettings _cfg =
            new Newtonsoft.Json.JsonSerializerSettings { Error = (_, a) => a.ErrorContext.Handled = true };
        /// <summary>
        /// 统一反序列化入口：先做前置净化，再反序列化，最后补齐空集合并规范每个模板。
        /// </summary>
        public static WELNEREX FromJson(string json)
        {
            // Returns null for blank input, unparsable JSON or a failed conversion, never
            // throwing; callers must handle null.
            if (string.IsNullOrWhiteSpace(json)) return null;
            JObject root;
            try { root = JObject.Parse(json); } catch { return null; }
            // Runs on the raw tokens before ToObject so the typed fields see the migrated keys.
            Prenormalize(root);
            WELNEREX t;
            try { t = root.ToObject<WELNEREX>(JsonSerializer.Create(_cfg)); } catch { return null; }
            if (t == null) return null;
            // An explicit JSON null can still leave a list null, so each is reset here and later
            // code can enumerate without checks.
            t.Templates = t.Templates ?? new List<SchemeTemplate>();
            t.Ignored = t.Ignored ?? new List<WELNEREXIgnored>();
            t.Outputs = t.Outputs ?? new List<WELNEREXOutput>();
            t.Warnings = t.Warnings ?? new List<string>();
            foreach (var tp in t.Templates) tp.Normalize();
            return t;
        }
        /// <summary>
        /// 反序列化前置净化（在 JToken 层做）：
        ///   1. 旧键迁到新键；
        ///   2. 模板数组里的对象项把 NameRule 迁到 group，其余非文本项压成"分组 + 名称"文本；
        ///   3. 缺失或为空的列表字段用单值字段补成数组；
        ///   4. 缺省 whitelist → true；
        ///   5. 输出定义里的旧键迁到新键。
        /// </summary>
        private static void Prenormalize(JObject root)
        {
            // Both spellings of the templates key are scanned for the renamed list-text keys; the
            // steps after this one only look at Templates.
            foreach (var tp in new[] { root["Templates"], root["templates"] }.OfType<JArray>().SelectMany(a => a.OfType<JObject>()))
            {
                MoveLegacyProperty(tp, "tath_nrs", "tathnrs");
                MoveLegacyProperty(tp, "wbth_nrs", "wbthnrs");
            }
            MoveLegacyProperty(root, "weighted", "Weighted");
            var arr = root["Templates"] as JArray;
            if (arr != null)
            {
                // Rebuilds the array: strings pass through, objects pass after NameRule moves into
                // group, and any other token is turned into text, with a NameRule value wrapped in
                // Strings.GROUP_OPEN and GROUP_CLOSE placed before the name.
                var items = new JArray();
                foreach (var t in arr)
                {
                    if (t.Type == JTokenType.String) items.Add(t);
                    else if (t is JObject)
                    {
                        MoveLegacyProperty((JObject)t, "NameRule", "group");
                        items.Add(t);
                    }
                    else
                    {
                        var name = t["Mbwjmc"] != null ? t["Mbwjmc"].ToString() : t.ToString();
                        var group = t["NameRule"] != null ? t["NameRule"].ToString() : "";
                        items.Add(group.Length > 0 ? Strings.GROUP_OPEN + group + Strings.GROUP_CLOSE + name : name);
                    }
                }
                // The rebuilt array replaces the old one in place under the same key.
                root["Templates"] = items;
            }
            // For each object in this array whose list field is missing or empty, the single-value
            // field is wrapped into a one-item array, or an empty array when that field is null or
            // empty.
            var lists = root[Strings.LEGACY_ARRAY] as JArray;
            if (lists != null)
            {
                foreach (var l in lists.OfType<JObject>())
                {
                    var current = l[Strings.LIST_FIELD] as JArray;
                    if (current == null || current.Count == 0)
                    {
                        var single = l.Value<string>(Strings.SINGLE_FIELD);
                        l[Strings.LIST_FIELD] = new JArray(string.IsNullOrEmpty(single) ? new object[0] : new object[] { single });
                    }
                }
            }
            var wl = root["whitelist"]; // 缺省 true
            // Only a missing key is defaulted; an explicit false or null is left for
            // deserialization.
            if (wl == null) root["whitelist"] = true;
            var outs = root["Outputs"] as JArray;
            if (outs != null)
            {
                foreach (var o in outs.OfType<JObject>())
                {
                    // Output entries move their old keys; a value already present under the new
                    // key wins unless it is blank.
                    MoveLegacyProperty(o, "NameRule", "name_rule");
                    MoveLegacyProperty(o, "suggest_tag", "SuggestTag");
                    MoveLegacyProperty(o, "review_count", "ReviewCount");
                    MoveLegacyProperty(o, "review_ws", "ReviewWs");
                    MoveLegacyProperty(o, "review_usemain", "ReviewUseMain");
                    MoveLegacyProperty(o, "redo_matched", "RedoMatched");
                }
            }
        }
        /// <summary>若 <paramref name="oldKey"/> 存在：它的 <paramref name="newKey"/> 是空值就填进去，再摘掉旧键。</summary>
        internal static void MoveLegacyProperty(JObject b, string oldKey, string newKey)
        {
            if (b == null) return;
            var o = b[oldKey];
            if (o == null) return;
            var n = b[newKey];
            // The new key counts as empty when absent, JSON null or whitespace text; a non-string
            // value such as 0 or false is kept. E.g. {tath_nrs: "a|b", tathnrs: ""} becomes
            // {tathnrs: "a|b"}. The old key is removed either way.
            if (n == null || n.Type == JTokenType.Null || (n.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)n)))
                b[newKey] = o.DeepClone();
            b.Remove(oldKey);
        }
        public string ToJson()
        {
            // PrepareWire overwrites the wire fields on every call, mutating the templates, so the
            // written file carries both the main and the duplicate keys with equal values.
            if (Templates != null)
                foreach (var t in Templates) t.PrepareWire();
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
        public WELNEREX Clone()
        {
            // Round trip through JSON, so Prenormalize and Normalize run again and the JsonIgnore
            // fields are not carried; yields null if the round trip fails.
            return FromJson(ToJson());
        }
    }
    /// <summary>
    /// Entry written under ignored in the scheme file, with a default reason taken from
    /// Strings.IGNORED_REASON.
    /// </summary>
    public class WELNEREXIgnored
    {
        [JsonProperty("mbwjmc")] public string TemplateFileName = "";
        [JsonProperty("rel_path")] public string RelPath = "";
        [JsonProperty("group")] public string Group = "";
        [JsonProperty("reason")] public string Reason = Strings.IGNORED_REASON;
    }
    public class SchemeTemplate
    {
        /// <summary>
        /// Sort key for Enabled and Runnable; duplicate values are allowed and keep list order.
        /// </summary>
        [JsonProperty("order")] public int Order;
        [JsonProperty("suggested")] public bool Suggested;
        [JsonProperty("needs_review")] public bool NeedsReview;
        [JsonProperty("probe")] public WELNEREXProbe Probe;
        [JsonProperty("mbwjmc")] public string TemplateFileName = "";
        [JsonProperty("plname")] public string Plname = "";
        [JsonProperty("rel_path")] public string RelPath = "";
        /// <summary>
        /// Tathnrs/Tathlist and WbthNumbers/Wbthlist hold the same values as text and list;
        /// Normalize fills whichever side is empty and SyncStrings rewrites the text from the
        /// lists.
        /// </summary>
        [JsonProperty("tathnrs")] public string Tathnrs = "";
        [JsonProperty("wbthnrs")] public string WbthNumbers = "";
        [JsonProperty("tathlist")] public List<string> Tathlist = new List<string>();
        [JsonProperty("wbthlist")] public List<string> Wbthlist = new List<string>();
        [JsonProperty("group")] public string Group = "";
        [JsonProperty("enabled")] public bool Enabled = true;
        [JsonProperty("origin")] public string Origin = Strings.SOURCE_DEFAULT;
        /// <summary>写出用的等价字段，由 PrepareWire 填充</summary>
        [JsonProperty("mbwjm")] public string WireFileName = "";
        [JsonProperty("tctl")] public List<string> WireTathList = new List<string>();
        [JsonProperty("wztl")] public List<string> WireWbthList = new List<string>();
        [JsonProperty("qy")] public bool WireEnabled = true;
        [JsonProperty("xh")] public int OrderWire;
        [JsonProperty("fz")] public string WireGroup = "";
        /// <summary>展示名：优先 plname，否则文件名</summary>
        [JsonIgnore]
        public string Display
        {
            get
            {
                // Trimmed Plname wins; otherwise the file name without extension, trimmed, which
                // is empty when no file name is set.
                var n = (Plname ?? "").Trim();
                if (n.Length > 0) return n;
                return Path.GetFileNameWithoutExtension(TemplateFileName ?? "").Trim();
            }
        }
        /// <summary>序列化前把字段同步到等价字段</summary>
        public void PrepareWire()
        {
            WireFileName = TemplateFileName ?? "";
            // Fresh lists are made so later edits to the source lists do not change what was
            // prepared.
            WireTathList = Tathlist != null ? new List<string>(Tathlist) : new List<string>();
            WireWbthList = Wbthlist != null ? new List<string>(Wbthlist) : new List<string>();
            OrderWire = Order;
            WireEnabled = Enabled;
            WireGroup = Group ?? "";
        }
        /// <summary>列表为空时从管道串拆分；文本为空时由列表回写。</summary>
        public void Normalize()
        {
            // Non-empty lists win. E.g. an empty Tathlist with Tathnrs "a| b ||c" becomes [a, b,
            // c]; the text then stays as it was because it is not blank.
            if (Tathlist == null || Tathlist.Count == 0) Tathlist = SplitPipe(Tathnrs);
            if (Wbthlist == null || Wbthlist.Count == 0) Wbthlist = SplitPipe(WbthNumbers);
            // 反向同步（只填空的文本字段）：列表 → 文本
            if (Tathlist != null && Tathlist.Count > 0 && string.IsNullOrWhiteSpace(Tathnrs))
                Tathnrs = string.Join(Strings.SEP, Tathlist);
            if (Wbthlist != null && Wbthlist.Count > 0 && string.IsNullOrWhiteSpace(WbthNumbers))
                WbthNumbers = string.Join(Strings.SEP, Wbthlist);
        }
        public static List<string> SplitPipe(string s)
        {
            // Splits on '|' only, trims pieces and drops empty ones; null gives an empty list.
            return (s ?? "").Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
        public void SyncStrings()
        {
            // Unlike Normalize, overwrites both text fields from the lists unconditionally, a null
            // list giving an empty string.
            Tathnrs = string.Join(Strings.SEP, Tathlist ?? new List<string>());
            WbthNumbers = string.Join(Strings.SEP, Wbthlist ?? new List<string>());
        }
    }
    public class WELNEREXProbe
    {
        [JsonProperty("size")] public int[] Size;
        [JsonProperty("depth")] public int Depth;
        [JsonProperty("layers")] public int Layers;
        [JsonProperty("review")] public bool Review;
        [JsonProperty("buckets")] public List<string> Buckets = new List<string>();
        [JsonProperty("smartobjects")] public List<string> SmartObjects = new List<string>();
        [JsonProperty("textlayers")] public List<string> TextLayers = new List<string>();
        [JsonProperty("missing")] public List<string> Missing = new List<string>();
        [JsonProperty("extra")] public List<string> Extra = new List<string>();
        [JsonProperty("text_missing")] public List<string> TextMissing = new List<string>();
        [JsonProperty("error")] public string Error = "";
    }
    public class WELNEREXOutput
    {
        [JsonProperty("slot")] public int Slot;
        [JsonProperty("label")] public string Label = "";
        /// <summary>
        /// Matched exactly against SchemeTemplate.Group by ForSlot to choose which templates serve
        /// this output.
        /// </summary>
        [JsonProperty("groups")] public List<string> Groups = new List<string>();
        [JsonProperty("pick")] public string Pick = Strings.DEFAULT;
        [JsonProperty("limit")] public string Limit = "";
        [JsonProperty("name_rule")] public string NameRule = Strings.LEGACY;
        [JsonProperty("appendix")] public string Appendix = "";
    }
    // ═══════════════════════════════════════════════════════════════
    //  版本同步 · 本地与服务端版本比对
    // ═══════════════════════════════════════════════════════════════
    /// <summary>版本比对结果</summary>
    public class WELNEREXSyncResult
    {
        public WELNEREXSyncState State;
        public int LocalVersion;
        public int ServerVersion;
        /// <summary>true 时必须先问用户</summary>
        public bool NeedsAttention { get { return State == WELNEREXSyncState.Conflict || State == WELNEREXSyncState.ServerNewer; } }
        public string LocalUpdatedAt = "";
        public string ServerUpdatedAt = "";
        public string Detail = "";
    }
    /// <summary>
    /// 本地与服务端方案比对：
    ///   · 版本号相同 → 一致
    ///   · 否则按更新时间判定哪方较新
    ///   · 时间无法解析 → 冲突
    /// </summary>
    public static class WELNEREXSync
    {
        public static WELNEREXSyncResult Compare(WELNEREX local, WELNEREX server)
        {
            var r = new WELNEREXSyncResult();
            // Check order matters: both missing counts as in sync, a missing server is LocalOnly,
            // and a missing local is ServerNewer.
            if (local == null && server == null) { r.State = WELNEREXSyncState.InSync; r.Detail = Strings.EMPTY; return r; }
            if (local != null) { r.LocalVersion = local.Version; r.LocalUpdatedAt = local.UpdatedAt; }
            if (server != null) { r.ServerVersion = server.Version; r.ServerUpdatedAt = server.UpdatedAt; }
            if (server == null) { r.State = WELNEREXSyncState.LocalOnly; r.Detail = Strings.LOCAL_ONLY; return r; }
            if (local == null) { r.State = WELNEREXSyncState.ServerNewer; r.Detail = Strings.SERVER_EXISTS; return r; }
            // Equal versions end here without looking at times.
            if (local.Version == server.Version) { r.State = WELNEREXSyncState.InSync; r.Detail = Strings.IN_SYNC; return r; }
            var lt = ToTime(local.UpdatedAt);
            var st = ToTime(server.UpdatedAt);
            if (lt != null && st != null)
            {
                // Ties go to local: e.g. local version 3 at 10:00 and server version 5 at 09:00
                // gives LocalNewer, and equal times also give LocalNewer.
                if (st.Value > lt.Value) { r.State = WELNEREXSyncState.ServerNewer; r.Detail = string.Format(Strings.SERVER_NEWER, server.Version, server.UpdatedAt, local.Version, local.UpdatedAt); }
                else { r.State = WELNEREXSyncState.LocalNewer; r.Detail = string.Format(Strings.LOCAL_NEWER, local.Version, local.UpdatedAt, server.Version, server.UpdatedAt); }
                return r;
            }
            // Reached when either time is empty or does not parse; TryParse judges this by the
            // current culture.
            r.State = WELNEREXSyncState.Conflict; r.Detail = Strings.TIME_UNPARSEABLE;
            return r;
        }
        private static DateTime? ToTime(string s) { DateTime t; return DateTime.TryParse(s, out t) ? (DateTime?)t : null; }
    }
    // ═══════════════════════════════════════════════════════════════
    //  AI 输出清洗
    // ═══════════════════════════════════════════════════════════════
    /// <summary>剥代码围栏 + 去装饰符</summary>
    public static class WELNEREXAiClean
    {
        public static string StripFences(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var t = s.Trim();
            // Text before the first fence is dropped. With no newline after the fence, only the
            // text before it is returned; otherwise the body runs from the next line to the
            // following fence, or to the end if there is none.
            var first = t.IndexOf(Strings.FENCE);
            if (first < 0) return t;
            var nl = t.IndexOf('\n', first);
            if (nl < 0) return t.Substring(0, first).Trim();
            var last = t.IndexOf(Strings.FENCE, nl + 1);
            var inner = (last > nl ? t.Substring(nl + 1, last - nl - 1) : t.Substring(nl + 1)).Trim();
            // An empty body falls back to the whole trimmed input, fences included.
            return inner.Length > 0 ? inner : t;
        }
        /// <summary>把 AI 对话体清洗成可入库的纯标题</summary>
        public static string CleanTitle(string content)
        {
            var t = StripFences(content);
            if (t.Length == 0) return "";
            var lines = t.Replace(Strings.CRLF, Strings.LF).Split('\n');
            // Keeps the longest non-header line; among lines of equal length the first wins
            // because the comparison is strict.
            var best = "";
            for (int i = 0; i < lines.Length; i++)
            {
                var x = lines[i].Trim();
                if (x.Length == 0) continue;
                if (IsChatHeader(x)) continue;
                if (x.Length > best.Length) best = x;
            }
            // If every line was a header, the whole stripped text is used instead.
            if (best.Length == 0) best = t.Trim();
            // Removes a leading assistant label followed by an ASCII or full-width colon and any
            // spaces.
            best = Regex.Replace(best, @"^((对话)?平台助手)[:：]\s*", "");
            best = StripQuotes(best);
            // Ideographic full stop, line feeds, tabs and ideographic space become spaces, then
            // runs of whitespace collapse to one.
            best = best.Replace('\u3002', ' ').Replace(Strings.LF, " ").Replace('\t', ' ').Replace('\u3000', ' ');
            best = Regex.Replace(best, @"\s+", " ").Trim();
            return best;
        }
        /// <summary>保留分段关键词的清洗（不剥离换行）</summary>
        public static string CleanForKeywords(string content)
        {
            var t = StripFences(content);
            if (t.Length == 0) return "";
            // Keeps line breaks, only turning CRLF into LF and trimming the ends.
            return t.Replace(Strings.CRLF, Strings.LF).Trim();
        }
        private static bool IsChatHeader(string l)
        {
            // Lines under four characters count as headers, so a short line never becomes the
            // title.
            if (l.Length < 4) return true;
            string[] tags = { Strings.TAG_AI, Strings.TAG_REFLECT, Strings.TAG_SURE, Strings.TAG_CTX, Strings.TAG_IMG, Strings.TAG_IDEA, Strings.TAG_DIFFS, Strings.TAG_PROC_COMP, Strings.TAG_PROC_DONE, Strings.TAG_KW_BREAK, Strings.TAG_COPY, Strings.TAG_IDEA_NEED };
            // Prefixes compare ordinally, so only exact case and characters match a tag.
            foreach (var tag in tags) { if (l.StartsWith(tag, StringComparison.Ordinal)) return true; }
            if (l.StartsWith(Strings.FENCE)) return true;
            return false;
        }
        private static string StripQuotes(string s)
        {
            var t = s.Trim();
            // Peels matching outer pairs repeatedly, trimming between, so “'x'” becomes x;
            // mismatched ends stop the loop.
            while (t.Length >= 2)
            {
                var a = t[0]; var b = t[t.Length - 1];
                if ((a == '"' && b == '"') || (a == '\u201c' && b == '\u201d') || (a == '\'' && b == '\'') || (a == '\u2018' && b == '\u2019'))
                    t = t.Substring(1, t.Length - 2).Trim();
                else break;
            }
            return t;
        }
    }
}
