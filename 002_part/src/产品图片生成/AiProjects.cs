// ============================================================
// AiProjects.cs —— AI图片任务·项目清单
// ------------------------------------------------------------
// 机制:
//   从服务器拉取项目清单,封装后落本地缓存(WELNEREXPaths.CachePath),
//   下次启动可从缓存加载。
// ============================================================
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace 产品图片生成
{
    /// <summary>
    /// 项目清单管理:拉取 / 本地缓存 / 查询是否允许 / 取规格。
    /// </summary>
    public static class AiProjects
    {
        // ------------------------------------------------------------
        // 常量:本地缓存文件名
        // ------------------------------------------------------------
        public const string CacheFileName = "ai_projcache.json";
        // ImgConf.Mode value that scales the image to Width (AiTitlePipeline.ScaleToTemp).
        public const string MODE_W4K = "w4k";

        // ------------------------------------------------------------
        // 常量:临时目录(压缩/缩放中间文件)
        // ------------------------------------------------------------
        public static string TempDir
        {
            // Folder for intermediate compressed or scaled images, placed under the current user's
            // temp path. ClearTempScaled empties it, and ClearLocal calls ClearTempScaled.
            get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), Localization.Strings.bE()); }
        }

        // ------------------------------------------------------------
        // 只读属性(版本号 / 最近一次诊断 / 是否已加载)
        // ------------------------------------------------------------
        public static string Ver
        {
            // Holds the version string of the last list read from the server or from the cache.
            // ClearLocal resets it to its default.
            get { return _ver; }
        }

        /// <summary>
        /// Holds the diagnostic text of the last TryRefresh attempt: no user id, server rejection,
        /// exception, or success with item count and version. LoadFromCache never changes it.
        /// </summary>
        public static string LastMsg
        {
            get { return _lastMsg; }
        }

        public static bool Loaded
        {
            // True once at least one project with a non-empty code has been stored by TryRefresh
            // or LoadFromCache. A reply whose list is empty leaves it false.
            get { return _items.Count > 0; }
        }

        // ------------------------------------------------------------
        // 暴露:当前 EXE 所在目录
        // ------------------------------------------------------------
        public static string ExeDir
        {
            // The fallback string is used only if BaseDirectory is null.
            get { return AppDomain.CurrentDomain.BaseDirectory ?? Localization.Strings.Bl(); }
        }

        // ------------------------------------------------------------
        // 暴露:真实缓存绝对路径
        // ------------------------------------------------------------
        public static string CachePath
        {
            // TryRefresh writes this path, LoadFromCache reads it, and ClearLocal deletes it.
            get { return WELNEREXPaths.CachePath(Localization.Strings.be()); }
        }

        // ------------------------------------------------------------
        // 图片规格(默认值=兜底值;清单返回后覆盖)
        // ------------------------------------------------------------
        public class ImgConf
        {
            /// <summary>
            /// These field initializers are the values ReadProj keeps whenever the image object
            /// lacks a key. They match what Fallback sets.
            /// </summary>
            public string Mode = Localization.Strings.bG();
            public int Width = 300;
            public int Dpi = 96;
            public int Quality = 85;
            public string Format = Localization.Strings.bg();
            /// <summary>
            /// 2097152 bytes is 2 MiB.
            /// </summary>
            public int MaxBytes = 2097152;
            public bool Upscale;
            public int AllowRecompress = 1;   // 1=允许重压;0=不允许
            /// <summary>
            /// ReadProj never fills this; Img(project) sets it on the returned copy.
            /// </summary>
            public string Project = Localization.Strings.e();      // 运行时填充

            public ImgConf Clone()
            {
                // A shallow copy is enough because every field is a value type or a string, so
                // callers can change the copy without touching the stored project.
                return (ImgConf)MemberwiseClone();
            }
        }

        // ------------------------------------------------------------
        // 单个项目数据结构
        // ------------------------------------------------------------
        public class Proj
        {
            public long ProjectId;
            public string Code = Localization.Strings.e();
            public string Name = Localization.Strings.e();
            public string Phase = Localization.Strings.bf();
            /// <summary>
            /// ReadProj keeps 1.0 when the entry has no points value.
            /// </summary>
            public double Points = 1.0;
            public string Notice = Localization.Strings.e();
            /// <summary>
            /// ReadProj appends to this list, so it starts empty for every new Proj.
            /// </summary>
            public List<string> Funcs = new List<string>();
            public ImgConf Img = new ImgConf();
        }

        // ------------------------------------------------------------
        // 当前已加载的清单(按项目代码索引)
        // ------------------------------------------------------------
        private static readonly Dictionary<string, Proj> _items =
            new Dictionary<string, Proj>(StringComparer.OrdinalIgnoreCase);

        private static string _ver = Localization.Strings.e();
        /// <summary>
        /// Keeps this default message until TryRefresh runs for the first time.
        /// </summary>
        private static string _lastMsg = Localization.Strings.bX();

        // ------------------------------------------------------------
        // 兜底默认项目(清单中取不到时使用)
        // ------------------------------------------------------------
        private static Proj Fallback()
        {
            // Builds a new instance on every call, so callers may modify it freely.
            // AllowRecompress isn't set here and stays at its default of 1.
            return new Proj
            {
                ProjectId = 0,
                Code = Localization.Strings.ax(),
                Name = Localization.Strings.bF(),
                Phase = Localization.Strings.bf(),
                Points = 1.0,
                Funcs = { Localization.Strings.Br(), Localization.Strings.BS() },
                Img = new ImgConf
                {
                    Mode = Localization.Strings.bG(),
                    Width = 300, Dpi = 96, Quality = 85, Format = Localization.Strings.bg(),
                    MaxBytes = 2097152, Upscale = false
                }
            };
        }

        /// <summary>
        /// 按项目代码取项目(取不到降级到兜底项目)。
        /// </summary>
        public static Proj Get(string project)
        {
            Proj p;
            // The lookup ignores case because _items uses OrdinalIgnoreCase, so "abc" and "ABC"
            // find the same entry.
            if (!string.IsNullOrEmpty(project) && _items.TryGetValue(project, out p))
                return p;
            // This branch and the final return give the same result, so any unknown, null or empty
            // code yields a fresh fallback project.
            if (!string.IsNullOrEmpty(project) && string.Equals(project, Localization.Strings.ax(), StringComparison.OrdinalIgnoreCase))
                return Fallback();
            return Fallback();
        }

        /// <summary>
        /// 图片统一宽度(按项目,非正数时取300)。
        /// </summary>
        public static int ImgWidth(string project)
        {
            // Get never returns null, so Img is always present here.
            int w = Get(project).Img.Width;
            // A width of 0 or -5 becomes 300. A width of 1200 is returned unchanged.
            return w > 0 ? w : 300;
        }

        /// <summary>
        /// 图片处理规格(按项目)。
        /// </summary>
        public static ImgConf Img(string project)
        {
            // Clones before setting Project, so the project stored in _items and shared by other
            // callers stays unchanged.
            ImgConf c = Get(project).Img.Clone();
            // Project is set to the caller's string as given, even when Get fell back to the
            // default project.
            c.Project = project;
            return c;
        }

        /// <summary>
        /// 判断项目是否允许。
        /// </summary>
        public static bool Available(string project)
        {
            // Before any list is loaded, every project counts as allowed. After a load, only codes
            // in the list are allowed, compared case-insensitively.
            if (_items.Count == 0) return true;   // 未加载时不卡
            return _items.ContainsKey(project);
        }

        // ------------------------------------------------------------
        // 清理本地缓存
        // ------------------------------------------------------------
        public static void ClearLocal()
        {
            // Failures to delete the file are ignored. The in-memory state below is still cleared.
            try
            {
                if (System.IO.File.Exists(CachePath))
                    System.IO.File.Delete(CachePath);
            }
            catch { }
            // After this, Loaded is false and Available returns true for any project until a list
            // is loaded again.
            _items.Clear();
            _ver = Localization.Strings.e();
            ClearTempScaled();
        }

        // ------------------------------------------------------------
        // 清理临时文件(压缩/缩放中间图)
        // ------------------------------------------------------------
        public static void ClearTempScaled()
        {
            try
            {
                // Deletes only files directly inside TempDir; subfolders are left in place.
                if (!System.IO.Directory.Exists(TempDir)) return;
                foreach (string f in System.IO.Directory.GetFiles(TempDir))
                {
                    // Deletes each file in its own try, so one locked file doesn't stop the rest
                    // from being deleted.
                    try { System.IO.File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        // ------------------------------------------------------------
        // 从服务器拉取最新清单(失败则保持本地缓存不动)
        // ------------------------------------------------------------
        public static bool TryRefresh()
        {
            // A user id of zero or below means there is no user. No request is sent, and the
            // current list and cache stay as they are.
            long myuid = AiJobClient.Uid;
            if (myuid <= 0)
            {
                _lastMsg = Localization.Strings.bH();
                return false;
            }

            try
            {
                Dictionary<string, string> q = new Dictionary<string, string>();
                q[Localization.Strings.bh()] = myuid.ToString();
                // The request carries the user id and a signature that AiJobClient.Sig computes
                // over that id and a fixed string.
                q[Localization.Strings.bI()] = AiJobClient.Sig(myuid, Localization.Strings.bi());
                // A null reply is replaced by a default string before parsing. Any parse failure
                // is handled by the catch below.
                string raw = AiJobClient.GetRaw(Localization.Strings.bJ(), q) ?? Localization.Strings.e();
                JObject r = JObject.Parse(raw);

                // The status value must be exactly 1. A missing value or any other value counts as
                // a rejection and leaves _items, _ver and the cache unchanged.
                if ((int?)r[Localization.Strings.bj()] != 1)
                {
                    _lastMsg = Localization.Strings.bK() + ((string)r[Localization.Strings.bk()] ?? Localization.Strings.bL()) + Localization.Strings.bl();
                    AppGuard.Note(Localization.Strings.bM() + _lastMsg);
                    return false;
                }

                _ver = (string)r[Localization.Strings.bm()] ?? Localization.Strings.e();
                // The list is cleared before the array is read. If the reply has no list array,
                // the in-memory list ends up empty while the reply is still written to the cache.
                _items.Clear();

                JArray arr = r[Localization.Strings.bN()] as JArray;
                if (arr != null)
                {
                    foreach (JToken it in arr)
                    {
                        Proj p = ReadProj(it);

                        // Skips entries with no code. When two entries share a code, ignoring
                        // case, the later one replaces the earlier one.
                        if (p.Code.Length > 0)
                            _items[p.Code] = p;
                    }
                }

                // 落本地缓存(封装)
                try { WELNEREXSealed.SealFile(CachePath, r.ToString()); } catch { }

                _lastMsg = Localization.Strings.bv() + _items.Count + Localization.Strings.bW() + _ver +
                           Localization.Strings.ao();
                AppGuard.Note(Localization.Strings.bM() + _lastMsg);
                // A reply that is accepted but holds no project with a code still returns false.
                return _items.Count > 0;
            }
            catch (Exception ex)
            {
                // Any exception from the request, parsing or reading is recorded with its message,
                // and the method returns false.
                _lastMsg = Localization.Strings.bw() + ex.Message + Localization.Strings.bl();
                AppGuard.Note(Localization.Strings.bM() + _lastMsg);
                return false;
            }
        }

        /// <summary>
        /// 从本地缓存加载清单。
        /// </summary>
        public static bool LoadFromCache()
        {
            try
            {
                // With no cache file, nothing is loaded and the current state is untouched.
                if (!System.IO.File.Exists(CachePath)) return false;
                // Failures to unseal or to parse are caught below and reported only as false.
                JObject r = JObject.Parse(WELNEREXSealed.UnsealFile(CachePath) ?? Localization.Strings.e());
                return LoadFromObj(r);
            }
            catch { return false; }
        }

        /// <summary>Reads one list entry, as the server reply and the cache both hold it.</summary>
        private static Proj ReadProj(JToken it)
        {
            Proj p = new Proj();
            // Each missing key falls back to a default: id 0, the default strings, the default
            // phase and 1.0 points.
            p.ProjectId = (long?)it[Localization.Strings.bn()] ?? 0;
            p.Code = (string)it[Localization.Strings.bO()] ?? Localization.Strings.e();
            p.Name = (string)it[Localization.Strings.bo()] ?? Localization.Strings.e();
            p.Phase = (string)it[Localization.Strings.bP()] ?? Localization.Strings.bf();
            p.Points = (double?)it[Localization.Strings.bp()] ?? 1.0;
            p.Notice = (string)it[Localization.Strings.bQ()] ?? Localization.Strings.e();

            JArray funcs = it[Localization.Strings.bq()] as JArray;
            if (funcs != null)
            {
                foreach (JToken f in funcs)
                    p.Funcs.Add((string)f);
            }

            JToken imgObj = it[Localization.Strings.bR()];
            // With no image object in the entry, every ImgConf field keeps its initializer value.
            if (imgObj != null)
            {
                p.Img.Mode = (string)imgObj[Localization.Strings.br()] ?? p.Img.Mode;
                p.Img.Width = (int?)imgObj[Localization.Strings.bS()] ?? p.Img.Width;
                p.Img.Dpi = (int?)imgObj[Localization.Strings.bs()] ?? p.Img.Dpi;
                p.Img.Quality = (int?)imgObj[Localization.Strings.bT()] ?? p.Img.Quality;
                p.Img.Format = (string)imgObj[Localization.Strings.bt()] ?? p.Img.Format;
                p.Img.MaxBytes = (int?)imgObj[Localization.Strings.bU()] ?? p.Img.MaxBytes;
                // Upscale is true only for the integer 1. A missing key or 0 gives false.
                p.Img.Upscale = ((int?)imgObj[Localization.Strings.bu()] ?? 0) == 1;
                // A missing key gives 1, which allows recompression.
                p.Img.AllowRecompress = (int?)imgObj[Localization.Strings.bV()] ?? 1;
            }
            return p;
        }

        /// <summary>
        /// 从已解析对象填充清单。
        /// </summary>
        private static bool LoadFromObj(JObject r)
        {
            // The version is taken even when the list array is missing and the method returns
            // false.
            _ver = (string)r[Localization.Strings.bm()] ?? Localization.Strings.e();
            JArray arr = r[Localization.Strings.bN()] as JArray;
            // Without a list array, the existing _items are kept as they are.
            if (arr == null) return false;

            _items.Clear();
            foreach (JToken it in arr)
            {
                Proj p = ReadProj(it);

                if (p.Code.Length > 0)
                    _items[p.Code] = p;
            }
            // Uses the same rule as TryRefresh: true only if at least one project with a code was
            // stored.
            return _items.Count > 0;
        }
    }
}
