/*
 * Keeps WELNEREX schemes as JSON files in a subdirectory under a root folder and keeps an index
 * file there that summarises them and records one active file name. It also exchanges schemes with
 * a server through the injected Transport delegate. Local saves write a temp file, swap it in,
 * then rebuild the index from every scheme file. Each server method builds a query string or a
 * JSON body, sends it through Transport, normalises the reply with ParseEnvelope and reads fields
 * from its Ff() object. Sync and Resolve join a local lookup and a server lookup through
 * WELNEREXSync.Compare. LastErrors only ever grows, since nothing here clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace 产品图片生成
{
    public class WELNEREXStore
    {
        /// <summary>
        /// Null is allowed and CanUpload reports it. The server methods call it with no null check,
        /// so only Sync's try/catch absorbs the failure that a null transport causes.
        /// </summary>
        private readonly Transport transport;
        public const string DIR_NAME = "_welnerex"; public const string Ext = ".welnerex.json";
        public const string INDEX_NAME = "_index.welnerex.json";
        private const string ApiPrefix = "/api/pod/scheme/";

        public bool CanUpload { get { return transport != null; } }
        public readonly System.Collections.Generic.List<string> LastErrors = new System.Collections.Generic.List<string>();

        public WELNEREXStore(Transport http, string token = null) { transport = http; }
        /// <summary>
        /// Null becomes the e() default, then the value is trimmed, forward slashes become
        /// backslashes and trailing backslashes are removed, so " C:/a/b/ " becomes "C:\a\b". DirOf
        /// and FileOf do not call this, so callers normalise first if they need matching paths.
        /// </summary>
        public static string NormRoot(string root) { return (root ?? Localization.Strings.e()).Trim().Replace('/', '\\').TrimEnd(new char[]{'\\'}); }
        /// <summary>
        /// A null root is replaced by the e() default before Path.Combine appends the aEj()
        /// subdirectory name.
        /// </summary>
        public static string DirOf(string root) { return System.IO.Path.Combine(root??Localization.Strings.e(), Localization.Strings.aEj()); }
        /// <summary>
        /// Names that differ only in characters that are invalid in file names map to the same
        /// file: "a/b" and "a:b" both become "a_b" before the aEK() suffix is added.
        /// </summary>
        public static string FileOf(string root, string schemeName) { return System.IO.Path.Combine(DirOf(root), SafeFileName(schemeName) + Localization.Strings.aEK()); }
        public string SaveLocal(string root, WELNEREX s)
        {
            
            // Both checks run before any disk access, so a bad argument leaves the directory and
            // the index untouched.
            if (s == null) throw new System.ArgumentNullException(Localization.Strings.aBE());
                            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException(Localization.Strings.aEk(), Localization.Strings.acp());
            var dir = DirOf(root);
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            // The file is named from SchemeKey, so LoadLocalByName finds it only when it is given
            // that same key string.
            var path = FileOf(root, s.SchemeKey);
            // The full text goes to a sibling temp file first, so a failure while serialising or
            // writing leaves the existing scheme file as it was.
            var tmp = path + Localization.Strings.FL();
            // UTF8Encoding(false) writes no byte-order mark. The other writes in this class use
            // the same encoding.
            System.IO.File.WriteAllText(tmp, s.ToJson(), new System.Text.UTF8Encoding(false));
            // File.Move throws when the destination exists, so the old file is deleted first.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            System.IO.File.Move(tmp, path);
            // Every save re-reads and re-parses every scheme file in the directory so that the
            // index counts stay current.
            RebuildIndex(root);
            return path;
        }
        /// <summary>
        /// Returns null when the file is absent. Parse exceptions from FromJson reach the caller
        /// here, while LoadLocalAll catches them.
        /// </summary>
        public WELNEREX LoadLocalByName(string root, string schemeName) { var f = FileOf(root, schemeName); if (!System.IO.File.Exists(f)) return null; return WELNEREX.FromJson(System.IO.File.ReadAllText(f, System.Text.Encoding.UTF8)); }
        /// <summary>
        /// Parse failures are recorded in LastErrors by LoadLocalAll rather than thrown. Returns
        /// null when the directory is missing or nothing matches.
        /// </summary>
        public WELNEREX LoadLocalByKey(string root, string schemeKey)
        {
            
            // Matches on WELNEREX.SameTemplateSet rather than on file name, and every file is parsed
            // on each call. The first match in directory order wins.
            return LoadLocalAll(root).FirstOrDefault(c => WELNEREX.SameTemplateSet(c.SchemeKey, schemeKey));
        }
        /// <summary>
        /// Returns an empty list when the directory does not exist. Files are read in
        /// Directory.GetFiles order, which is not sorted, unlike RebuildIndex.
        /// </summary>
        public List<WELNEREX> LoadLocalAll(string root)
        {
            var ls = new System.Collections.Generic.List<WELNEREX>();
            var dir = DirOf(root); if (!System.IO.Directory.Exists(dir)) return ls;
            foreach (var f in System.IO.Directory.GetFiles(dir, Localization.Strings.aEL())) {
                // The index file matches the same search pattern, so it is skipped by a
                // case-insensitive name comparison.
                if (System.IO.Path.GetFileName(f).Equals(Localization.Strings.aEl(), System.StringComparison.OrdinalIgnoreCase)) continue;
                // A file that parses to null is dropped silently. A file that throws adds one
                // entry to LastErrors: the path, a VW() separator, then the exception message.
                try { var s = WELNEREX.FromJson(System.IO.File.ReadAllText(f, System.Text.Encoding.UTF8)); if (s != null) ls.Add(s); }
                catch (System.Exception ex) { LastErrors.Add(f + Localization.Strings.VW() + ex.Message); }
            }
            return ls;
        }
        /// <summary>
        /// A missing index, unparsable JSON or an absent aEM() property all give the e() default,
        /// so a result from here never signals an error. A found value is trimmed.
        /// </summary>
        public string ActiveFile(string root)
        {
            try {
                var idx = System.IO.Path.Combine(DirOf(root), Localization.Strings.aEl());
                if (!System.IO.File.Exists(idx)) return Localization.Strings.e();
                return (JObject.Parse(System.IO.File.ReadAllText(idx, System.Text.Encoding.UTF8)).Value<string>(Localization.Strings.aEM()) ?? Localization.Strings.e()).Trim();
            }
            catch { return Localization.Strings.e(); }
        }
        /// <summary>
        /// Does nothing when the scheme directory is missing. The file name is not checked against
        /// existing schemes, but the next RebuildIndex drops it if no parsable file has that name.
        /// </summary>
        public void SetActive(string root, string fileName)
        {
            var dir = DirOf(root); if (!System.IO.Directory.Exists(dir)) return;
            var idx = System.IO.Path.Combine(dir, Localization.Strings.aEl());
            try {
                JObject o = null;
                // A corrupt index is treated like a missing one and handled by the rebuild below.
                if (System.IO.File.Exists(idx)) { try { o = JObject.Parse(System.IO.File.ReadAllText(idx, System.Text.Encoding.UTF8)); } catch { o = null; } }
                // RebuildIndex takes the active name from ActiveFile, which gives the default for
                // a corrupt index. The rebuilt index therefore starts with no active file, and the
                // next line then sets it.
                if (o == null) { RebuildIndex(root); if (!System.IO.File.Exists(idx)) return; o = JObject.Parse(System.IO.File.ReadAllText(idx, System.Text.Encoding.UTF8)); }
                o[Localization.Strings.aEM()] = (fileName ?? Localization.Strings.e()).Trim();
                System.IO.File.WriteAllText(idx, o.ToString(Formatting.Indented), new System.Text.UTF8Encoding(false));
            } catch { /* 索引失败不影响方案本体 */ }
        }
        /// <summary>
        /// Does nothing when the directory is missing. Files are sorted by full path with the
        /// default string comparer, so entry order is stable between rebuilds. Unreadable files are
        /// skipped without touching LastErrors.
        /// </summary>
        public void RebuildIndex(string root)
        {
            var dir = DirOf(root); if (!System.IO.Directory.Exists(dir)) return;
            var items = new System.Collections.Generic.List<JObject>(); var present = new System.Collections.Generic.List<string>();
            foreach (var f in System.IO.Directory.GetFiles(dir, Localization.Strings.aEL()).OrderBy(c => c)) {
                if (System.IO.Path.GetFileName(f).Equals(Localization.Strings.aEl(), System.StringComparison.OrdinalIgnoreCase)) continue;
                try { var s = WELNEREX.FromJson(System.IO.File.ReadAllText(f, System.Text.Encoding.UTF8)); if (s == null) continue; present.Add(System.IO.Path.GetFileName(f));
                    // Each entry holds SchemeKey, category, name, variant, Version, the Templates
                    // count, the Enabled count, the Warnings count, UpdatedAt and the bare file
                    // name. That file name is what the active pointer refers to.
                    items.Add(new JObject { [Localization.Strings.aEm()] = s.SchemeKey, [Localization.Strings.qi()] = s.ProductCategory, [Localization.Strings.qj()] = s.ProductName, [Localization.Strings.aao()] = s.Variant,
                        [Localization.Strings.sM()] = s.Version, [Localization.Strings.aEN()] = s.Templates.Count, [Localization.Strings.aEn()] = s.Enabled.Count(), [Localization.Strings.aEO()]=s.Warnings.Count,
                        [Localization.Strings.aEo()]=s.UpdatedAt, [Localization.Strings.DL()]=System.IO.Path.GetFileName(f) });
                } catch { }
            }
            // The active name survives only if its file parsed in the loop above, compared
            // case-insensitively. If "x.welnerex.json" was deleted or became corrupt, the pointer
            // is cleared.
            var actual = ActiveFile(root);
            if (!string.IsNullOrEmpty(actual) && !present.Any(p => string.Equals(p, actual, System.StringComparison.OrdinalIgnoreCase))) actual = Localization.Strings.e();
            // Root is stored as passed, without NormRoot. The timestamp is local time formatted
            // with C().
            var idx = new JObject { [Localization.Strings.zN()]=Localization.Strings.qt(), [Localization.Strings.aEP()]=System.DateTime.Now.ToString(Localization.Strings.C()), [Localization.Strings.acp()]=root,
                [Localization.Strings.aEp()]=items.Count, [Localization.Strings.aEM()]=(actual ?? Localization.Strings.e()),
                [Localization.Strings.aEQ()]=Localization.Strings.aEq(), [Localization.Strings.aER()]=new JArray(items) };
            // The index is written in place, with no temp-file swap as SaveLocal uses.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, Localization.Strings.aEl()), idx.ToString(Formatting.Indented), new System.Text.UTF8Encoding(false));
        }
        /// <summary>
        /// Each filter is added only when positive or non-empty, and strings are URI-escaped. With
        /// schemeId 0, cplb "A" and meta true, only the aES() and aEU() parts are sent, joined by
        /// zI(). Exceptions from the transport reach the caller.
        /// </summary>
        public WELNEREX LoadServer(long schemeId, string cplb, string cpmc, string bx, int version = 0, bool meta = true, long uid = 0L)
        {
            var q = new System.Collections.Generic.List<string>();
            if (schemeId > 0) q.Add(Localization.Strings.aEr() + schemeId);
            if (!string.IsNullOrEmpty(cplb)) q.Add(Localization.Strings.aES() + System.Uri.EscapeDataString(cplb));
            if (!string.IsNullOrEmpty(cpmc)) q.Add(Localization.Strings.aEs() + System.Uri.EscapeDataString(cpmc));
            if (!string.IsNullOrEmpty(bx)) q.Add(Localization.Strings.aET() + System.Uri.EscapeDataString(bx));
            if (version > 0) q.Add(Localization.Strings.aEt() + version);
            if (meta) q.Add(Localization.Strings.aEU());
            if (uid > 0) q.Add(Localization.Strings.zH() + uid);
            var body = ParseEnvelope(transport(Localization.Strings.BZ(), Localization.Strings.aEu() + string.Join(Localization.Strings.zI(), q), null));
            // A missing envelope, or a bj() flag that is absent or false, yields null.
            if (body == null || !body.Value<bool?>(Localization.Strings.bj()).GetValueOrDefault()) return null;
            // A missing or blank embedded zk() text gives a fresh WELNEREX, not null, so a reply
            // that only passes the flag check still returns an object.
            var jtxt = body[Localization.Strings.Ff()]?[Localization.Strings.zk()]?.ToString(); WELNEREX s = string.IsNullOrWhiteSpace(jtxt) ? new WELNEREX() : WELNEREX.FromJson(jtxt); if (s == null) s = new WELNEREX();
            // SchemeId falls back to the requested schemeId, so an id-less reply to a search by
            // key gives 0. ServerVersion falls back to the version in the payload, and Version is
            // then overwritten to match ServerVersion.
            var dataObj = body[Localization.Strings.Ff()] ?? new JObject(); s.SchemeId = dataObj.Value<long?>(Localization.Strings.aEV()).GetValueOrDefault(schemeId); s.ServerVersion = dataObj.Value<int?>(Localization.Strings.sM()).HasValue ? dataObj.Value<int?>(Localization.Strings.sM()).GetValueOrDefault() : s.Version; s.Version = s.ServerVersion;
            // Fields that are empty in the payload are filled from the reply's data object first,
            // then from the query arguments, then from the default.
            if (string.IsNullOrEmpty(s.ProductCategory)) s.ProductCategory = dataObj.Value<string>(Localization.Strings.qi()) ?? cplb ?? Localization.Strings.e();
            if (string.IsNullOrEmpty(s.ProductName)) s.ProductName = dataObj.Value<string>(Localization.Strings.qj()) ?? cpmc ?? Localization.Strings.e();
            if (string.IsNullOrEmpty(s.Variant)) s.Variant = dataObj.Value<string>(Localization.Strings.aao()) ?? bx ?? Localization.Strings.e();
            return s;
        }
        /// <summary>
        /// Returns the raw entries of data.aER() as JObjects and drops entries that are not
        /// objects. The bj() flag is not checked: a null reply or a reply without that array gives
        /// an empty list.
        /// </summary>
        public List<JObject> ListServer(string cplb = null, string cpmc = null, string bx = null, string kw = null, long uid = 0L)
        {
            var q = new System.Collections.Generic.List<string>(); if (uid > 0) q.Add(Localization.Strings.zH() + uid);
            if (!string.IsNullOrEmpty(cplb)) q.Add(Localization.Strings.aES() + System.Uri.EscapeDataString(cplb));
            if (!string.IsNullOrEmpty(cpmc)) q.Add(Localization.Strings.aEs() + System.Uri.EscapeDataString(cpmc));
            if (!string.IsNullOrEmpty(bx)) q.Add(Localization.Strings.aET() + System.Uri.EscapeDataString(bx));
            if (!string.IsNullOrEmpty(kw)) q.Add(Localization.Strings.aEv() + System.Uri.EscapeDataString(kw));
            // The Vm() separator is added only when at least one filter exists.
            var body = ParseEnvelope(transport(Localization.Strings.BZ(), Localization.Strings.aEW() + (q.Count > 0 ? Localization.Strings.Vm() + string.Join(Localization.Strings.zI(), q) : Localization.Strings.e()), null));
            var arr = body?[Localization.Strings.Ff()]?[Localization.Strings.aER()] as JArray;
            return arr != null ? arr.OfType<JObject>().ToList() : new System.Collections.Generic.List<JObject>();
        }
        public bool SaveServer(WELNEREX s, out int newVersion, out string msg, long uid = 0L)
        {
            // newVersion starts at the scheme's current Version, so every failure path reports the
            // version from before the save, or 0 for a null scheme.
            newVersion = s != null ? s.Version : 0; msg = Localization.Strings.e();
            if (s == null) { msg = Localization.Strings.aEw(); return false; }
            // The whole scheme is sent as one serialised string under zk(), next to the separate
            // key fields.
            var obj = new JObject { [Localization.Strings.aEV()]=s.SchemeId, [Localization.Strings.qi()]=s.ProductCategory, [Localization.Strings.qj()]=s.ProductName, [Localization.Strings.aao()]=s.Variant,
                [Localization.Strings.zk()]=s.ToJson(), [Localization.Strings.bh()]=uid };
            var body = ParseEnvelope(transport(Localization.Strings.DF(), Localization.Strings.aEX(), obj.ToString(Formatting.None)));
            if (body == null) { msg = Localization.Strings.zo(); return false; }
            if (!body.Value<bool?>(Localization.Strings.bj()).GetValueOrDefault()) { msg = body.Value<string>(Localization.Strings.qL()) ?? Localization.Strings.dH(); return false; }
            // SchemeId and the version are taken from the reply when present and otherwise keep
            // their local values.
            var data = body[Localization.Strings.Ff()] ?? new JObject(); s.SchemeId=data.Value<long?>(Localization.Strings.aEV()).HasValue?data.Value<long?>(Localization.Strings.aEV()).GetValueOrDefault():s.SchemeId; newVersion= data.Value<int?>(Localization.Strings.sM()).HasValue?data.Value<int?>(Localization.Strings.sM()).GetValueOrDefault():s.Version;
            // On success the passed scheme is changed in place: Version and ServerVersion both
            // become newVersion, and UpdatedAt is set to local time.
            s.ServerVersion=newVersion; s.Version=newVersion; s.UpdatedAt=System.DateTime.Now.ToString(Localization.Strings.C());
            // When the reply's sm() flag is true, the message is zp(). Otherwise it is aEx()
            // followed by the new version number.
            var equal = data.Value<bool?>(Localization.Strings.sm()).GetValueOrDefault(); msg = equal?Localization.Strings.zp():Localization.Strings.aEx() + newVersion;
            return true;
        }
        /// <summary>
        /// A null scheme still sends a request, with id 0 and default strings. Returns the reply's
        /// data object, or null. A successful reply whose data is not an object also gives null,
        /// and msg then stays at its default.
        /// </summary>
        public JObject ImportTable(WELNEREX s, string tableText, string format, bool dryRun, out string msg)
        {
            msg = Localization.Strings.e();
            var obj = new JObject { [Localization.Strings.aEV()]=s!=null?s.SchemeId:0L, [Localization.Strings.qi()]=s!=null?s.ProductCategory:Localization.Strings.e(), [Localization.Strings.qj()]=s!=null?s.ProductName:Localization.Strings.e(), [Localization.Strings.aao()]=s!=null?s.Variant:Localization.Strings.e(),
                [Localization.Strings.zk()]=s!=null?s.ToJson():Localization.Strings.e(), [Localization.Strings.aEY()]=tableText ?? Localization.Strings.e(), [Localization.Strings.bt()]=format ?? Localization.Strings.e(), [Localization.Strings.zt()]=dryRun };
            var body = ParseEnvelope(transport(Localization.Strings.DF(), Localization.Strings.aEy(), obj.ToString(Formatting.None)));
            if (body == null) { msg = Localization.Strings.zo(); return null; }
            if (!body.Value<bool?>(Localization.Strings.bj()).GetValueOrDefault()) { msg = body.Value<string>(Localization.Strings.qL()) ?? Localization.Strings.dH(); return null; }
            return body[Localization.Strings.Ff()] as JObject;
        }
        /// <summary>
        /// Unlike the other server calls, this one throws when the reply is missing or its flag is
        /// false instead of returning false or null. maxVersion is the data's version, or 0 when
        /// absent.
        /// </summary>
        public List<WELNEREX> LoadBlobServer(long uid, out int maxVersion, bool all = false)
        {
            maxVersion = 0; var q = new System.Collections.Generic.List<string> { Localization.Strings.zH() + uid }; if (all) q.Add(Localization.Strings.aEZ());
            var body = ParseEnvelope(transport(Localization.Strings.BZ(), Localization.Strings.aEz() + string.Join(Localization.Strings.zI(), q), null));
            if (body == null) throw new System.Exception(Localization.Strings.zo());
            if (!body.Value<bool?>(Localization.Strings.bj()).GetValueOrDefault()) throw new System.Exception(body.Value<string>(Localization.Strings.qL())??Localization.Strings.aeA());
            var data = body[Localization.Strings.Ff()];
            maxVersion = data != null ? data.Value<int?>(Localization.Strings.sM()).GetValueOrDefault() : 0;
            var arr = (data != null ? data[Localization.Strings.aER()] : null) as JArray;
            var ls = new System.Collections.Generic.List<WELNEREX>();
            if (arr == null) return ls;
            foreach (JObject o in arr.OfType<JObject>())
            {
                var jtxt = o.Value<string>(Localization.Strings.zk()) ?? Localization.Strings.e();
                var s = WELNEREX.FromJson(jtxt); if (s == null) s = new WELNEREX();
                // RawJson keeps the exact text received so that CanonJson can send it back
                // unchanged on the next SaveBlobServer.
                s.RawJson = jtxt;                       // 保留原文,供去重判断
                // The entry's own id and version fields always replace the values in the payload,
                // with 0 when missing.
                s.SchemeId = o.Value<long?>(Localization.Strings.aEV()).GetValueOrDefault();
                s.ServerVersion = o.Value<int?>(Localization.Strings.sM()).GetValueOrDefault();
                if (string.IsNullOrEmpty(s.ProductCategory)) s.ProductCategory = o.Value<string>(Localization.Strings.qi()) ?? Localization.Strings.e();
                if (string.IsNullOrEmpty(s.ProductName)) s.ProductName = o.Value<string>(Localization.Strings.qj()) ?? Localization.Strings.e();
                if (string.IsNullOrEmpty(s.Variant)) s.Variant = o.Value<string>(Localization.Strings.aao()) ?? Localization.Strings.e();
                // A scheme whose own Uid is not positive takes the uid that was requested.
                if (s.Uid <= 0) s.Uid = uid;
                ls.Add(s);
            }
            return ls;
        }
        /// <summary>
        /// Null entries are skipped. If nothing is left, it returns false with acb() and sends no
        /// request. Counts missing from the reply stay 0.
        /// </summary>
        public bool SaveBlobServer(long uid, IEnumerable<WELNEREX> schemes, out string msg, out int added, out int updated, out int unchanged)
        {
            msg = Localization.Strings.e(); added = updated = unchanged = 0;
            var arr = new System.Collections.Generic.List<JObject>();
            foreach (var s in schemes ?? Enumerable.Empty<WELNEREX>()) { if (s == null) continue;
                // Each scheme's text goes through CanonJson, so an unedited scheme loaded by
                // LoadBlobServer is sent back byte-for-byte as it was received.
                arr.Add(new JObject { [Localization.Strings.aEV()]=s.SchemeId, [Localization.Strings.qi()]=s.ProductCategory, [Localization.Strings.qj()]=s.ProductName, [Localization.Strings.aao()]=s.Variant, [Localization.Strings.zk()]=CanonJson(s) });
            }
            if (arr.Count == 0) { msg = Localization.Strings.acb(); return false; }
            var obj = new JObject { [Localization.Strings.bh()] = uid, [Localization.Strings.aea()] = true, [Localization.Strings.aER()] = new JArray(arr) };
            var body = ParseEnvelope(transport(Localization.Strings.DF(), Localization.Strings.aeB(), obj.ToString(Formatting.None)));
            if (body == null) { msg = Localization.Strings.zo(); return false; }
            if (!body.Value<bool?>(Localization.Strings.bj()).GetValueOrDefault()) { msg = body.Value<string>(Localization.Strings.qL()) ?? Localization.Strings.dH(); return false; }
            var data = body[Localization.Strings.Ff()];
            if (data != null) { added = data.Value<int?>(Localization.Strings.aeb()).GetValueOrDefault(); updated = data.Value<int?>(Localization.Strings.aeC()).GetValueOrDefault(); unchanged = data.Value<int?>(Localization.Strings.sm()).GetValueOrDefault(); }
            msg = Localization.Strings.aec() + added + Localization.Strings.aeD() + updated + Localization.Strings.aed() + unchanged;
            return true;
        }
        /// <summary>单条方案的规范原文:优先回传原始写法 RawJson,
        /// 内容与原文语义相同就原样写回,只有用户真改了才用重新生成的文本。</summary>
        private static string CanonJson(WELNEREX c)
        {
            var cur = c.ToJson();
            if (string.IsNullOrEmpty(c.RawJson)) return cur;
            try
            {
                // Both texts are parsed and compared as JSON trees, so whitespace and formatting
                // differences alone still count as unchanged.
                var stored = JToken.Parse(c.RawJson);
                var now = JToken.Parse(cur);
                if (JToken.DeepEquals(stored, now)) return c.RawJson; // 没改:回传原文
            }
            catch { }
            return cur;
        }
        /// <summary>
        /// Null strings are sent as the e() default. On success msg stays at its default.
        /// </summary>
        public bool DeleteServer(long schemeId, string cplb, string cpmc, string bx, out string msg, long uid = 0L)
        {
            msg = Localization.Strings.e();
            var obj = new JObject { [Localization.Strings.aEV()]=schemeId, [Localization.Strings.qi()]=cplb??Localization.Strings.e(), [Localization.Strings.qj()]=cpmc??Localization.Strings.e(), [Localization.Strings.aao()]=bx??Localization.Strings.e(), [Localization.Strings.bh()]=uid };
            var body = ParseEnvelope(transport(Localization.Strings.DF(), Localization.Strings.aeE(), obj.ToString(Formatting.None)));
            if (body == null) { msg = Localization.Strings.zo(); return false; }
            if (!body.Value<bool?>(Localization.Strings.bj()).GetValueOrDefault()) { msg = body.Value<string>(Localization.Strings.qL()) ?? Localization.Strings.dH(); return false; }
            return true;
        }
        public WELNEREXSyncResult Sync(string root, string schemeKey)
        {
            // The key is split into three parts for the server lookup with meta set. Any
            // exception, including one from a null transport, counts as offline, and the
            // comparison then runs against a null server scheme.
            var p = ParseKey(schemeKey); var l = LoadLocalByKey(root, schemeKey); WELNEREX sv = null;
            try { sv = LoadServer(0, p[0], p[1], p[2], 0, true, 0); } catch { /* 离线:仅本地 */ }
            return WELNEREXSync.Compare(l, sv);
        }
        public WELNEREX Resolve(string root, string schemeKey, out WELNEREXSyncResult sync)
        {
            // Sync has already loaded the local scheme, and it is loaded again below, so every
            // scheme file is parsed twice.
            sync = Sync(root, schemeKey);
            var l = LoadLocalByKey(root, schemeKey); var p = ParseKey(schemeKey);
            switch (sync.State) {
            case WELNEREXSyncState.LocalOnly: case WELNEREXSyncState.InSync: case WELNEREXSyncState.LocalNewer: case WELNEREXSyncState.Conflict: return l;
            // Only a newer server version causes a second fetch, this time without meta. A null
            // result falls back to the local scheme. Conflict and every other state keep the local
            // one.
            case WELNEREXSyncState.ServerNewer: return LoadServer(0, p[0], p[1], p[2], 0, false, 0) ?? l;
            default: return l;
            }
        }
        /// <summary>
        /// Always returns exactly three entries: "A|B" gives A, B and the default, and "A|B|C|D"
        /// gives A, B and C, with D dropped.
        /// </summary>
        static string[] ParseKey(string k) { var p = (k??Localization.Strings.e()).Split(new char[]{'|'}); return new string[]{ p.Length>0?p[0]:Localization.Strings.e(), p.Length>1?p[1]:Localization.Strings.e(), p.Length>2?p[2]:Localization.Strings.e() }; }
        static JObject ParseEnvelope(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            // Blank text, invalid JSON or JSON that is not an object gives null. When bj() is
            // absent, a boolean under rB() is copied into it. If neither exists, callers'
            // GetValueOrDefault treats the reply as false.
            try { var o = JObject.Parse(body); if (!o.ContainsKey(Localization.Strings.bj())) { var v = o.Value<bool?>(Localization.Strings.rB()); if (v.HasValue) o[Localization.Strings.bj()] = v.Value; } return o; } catch { return null; }
        }
        /// <summary>
        /// Null or empty gives the GK() default. Every invalid file-name character becomes '_' and
        /// the length is kept, so "a:b?" becomes "a_b_".
        /// </summary>
        static string SafeFileName(string s) { if (string.IsNullOrEmpty(s)) return Localization.Strings.GK(); var sb = new System.Text.StringBuilder(s.Length); foreach (var ch in s) sb.Append(System.Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), ch) >= 0 ? '_' : ch); return sb.ToString(); }

        /// <summary>
        /// Takes the method string, the path including any query string, and the JSON body, which
        /// is null for the BZ() calls. It returns the raw response text, and null or blank text
        /// counts as no reply.
        /// </summary>
        public delegate string Transport(string method, string path, string bodyJson);
    }
}
