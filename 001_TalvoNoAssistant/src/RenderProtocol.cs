/*
 * Defines the JSON request the assistant reads and the result it writes back. Normalize must run
 * before the request is used: it fills v1 fields from the legacy field names when allowed, applies
 * defaults, validates, and rewrites every output name into a full path with an extension. The
 * private helpers turn loose JSON tokens into fixed fit and anchor names and integers. They fall
 * back to defaults rather than failing. RenderResult is serialized to compact JSON with ToJson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalvoNo.Assistant
{
    /// <summary>
    /// One render job. After a successful Normalize, TextOps, ImageOps and Outputs are non-null,
    /// and each output name has an extension and is joined with OutDir unless it is already rooted.
    /// </summary>
    internal sealed class RenderRequest
    {
        // —— v1 协议 ——
        [JsonProperty("v")] public string Ver;
        [JsonProperty("job")] public string Job;
        [JsonProperty("psd")] public string Psd;
        [JsonProperty("out_dir")] public string OutDir;
        [JsonProperty("out_name")] public string OutName;
        [JsonProperty("fmt")] public string Fmt;
        [JsonProperty("split_groups")] public bool SplitGroups;
        [JsonProperty("outputs")] public List<OutputOp> Outputs;
        [JsonProperty("text_ops")] public List<TextOp> TextOps;
        [JsonProperty("image_ops")] public List<ImageOp> ImageOps;

        // 向前兼容：旧格式的字段名。
        [JsonProperty("Template")] public string LegacyTemplate;
        [JsonProperty("SaveName")] public string LegacySaveName;
        [JsonProperty("SaveDirectory")] public string LegacySaveDir;
        [JsonProperty("SaveFormat")] public string LegacyFormat;
        [JsonProperty("ExportGroup")] public bool LegacyExportGroup;
        [JsonProperty("TxtRepLay")] public List<LegacyTextOp> LegacyText;
        [JsonProperty("PicturetRepLay")] public List<LegacyImageOp> LegacyImage;

        // ==================================================================
        // 补全 + 校验，把“输入”整理成“助手真正能用的一份”
        //
        // 返回空串表示没问题；否则返回一条面向人的报错。
        // ==================================================================
        public string Normalize(bool allowLegacy)
        {
            // A legacy value is only a fallback: it is copied when the v1 field is empty and
            // allowLegacy is set.
            if (string.IsNullOrEmpty(Psd) && allowLegacy) Psd = LegacyTemplate;
            if (string.IsNullOrEmpty(OutDir) && allowLegacy) OutDir = LegacySaveDir;
            if (string.IsNullOrEmpty(OutName) && allowLegacy)
            {
                OutName = LegacySaveName;
                // Fmt comes from SaveFormat only when the name itself came from SaveName and no
                // fmt was given. For example, SaveName "card" with SaveFormat "0" gives Fmt "jpg".
                if (!string.IsNullOrEmpty(OutName) && string.IsNullOrEmpty(Fmt))
                    Fmt = ExtensionFor(LegacyFormat);
            }
            if (string.IsNullOrEmpty(Fmt)) Fmt = "png";

            // The legacy flag can turn splitting on, but a false legacy value never clears a v1
            // true.
            if (allowLegacy && LegacyExportGroup) SplitGroups = true;

            // Legacy text entries are used only when the v1 list is missing or empty. Entries
            // without a layer are dropped, but a null or empty Text is kept.
            if ((TextOps == null || TextOps.Count == 0) && allowLegacy && LegacyText != null)
            {
                TextOps = new List<TextOp>();
                foreach (var t in LegacyText)
                    if (t != null && !string.IsNullOrEmpty(t.Layer))
                        TextOps.Add(new TextOp { Layer = t.Layer, Text = t.Text });
            }
            if ((ImageOps == null || ImageOps.Count == 0) && allowLegacy && LegacyImage != null)
            {
                ImageOps = new List<ImageOp>();
                foreach (var i in LegacyImage)
                {
                    if (i == null || string.IsNullOrEmpty(i.Layer) || string.IsNullOrEmpty(i.Src)) continue;

                    // 猜不出来的一律落到“填充/居中”这一组默认值，绝不因为脏值报错或乱摆。
                    var op = new ImageOp { Layer = i.Layer, Src = i.Src };
                    // Each raw token is converted leniently. A Scale of 2.5 rounds to 2 in IntOf
                    // and becomes "contain".
                    op.Fit = FitFor(i.Scale);
                    op.Anchor = AnchorFor(i.Alignment);
                    op.Border = IntOf(i.Border);
                    op.Angle = IntOf(i.Angle);
                    ImageOps.Add(op);
                }
            }
            if (TextOps == null) TextOps = new List<TextOp>();
            if (ImageOps == null) ImageOps = new List<ImageOp>();
            if (Outputs == null) Outputs = new List<OutputOp>();

            // Nameless outputs are dropped first. If none remain, one ungrouped output is made
            // from OutName.
            Outputs.RemoveAll(o => o == null || string.IsNullOrEmpty(o.Name));
            if (Outputs.Count == 0 && !string.IsNullOrEmpty(OutName))
                Outputs.Add(new OutputOp { Group = null, Name = OutName });

            // Checks run in this order, so a request missing both the template and the names
            // reports only the template.
            if (string.IsNullOrEmpty(Psd))          return "缺少模板路径";
            if (Outputs.Count == 0)                 return "缺少输出文件名";
            if (ImageOps.Count == 0 && TextOps.Count == 0) return "没有任何替换项";

            // 每份输出单独拼路径；裸名按 Fmt 补后缀
            foreach (var o in Outputs)
            {
                // The extension is added before the path is joined. With Fmt "jpeg", OutDir
                // "renders" and name "poster", the result is Path.Combine("renders",
                // "poster.jpg").
                o.Name = ResolveName(o.Name, Fmt);
                if (!Path.IsPathRooted(o.Name))
                {
                    if (string.IsNullOrEmpty(OutDir)) return "缺少输出目录";
                    o.Name = Path.Combine(OutDir, o.Name);
                }
            }

            // When every name was rooted and no directory was given, OutDir is taken from the
            // first output's folder.
            if (string.IsNullOrEmpty(OutDir)) OutDir = Path.GetDirectoryName(Outputs[0].Name);
            if (string.IsNullOrEmpty(OutDir)) return "缺少输出目录";

            return "";
        }

        /// <summary>
        /// 补扩展名：已带 .png/.jpg/.jpeg/.tif/.tiff 的名字原样返回，其余拼上 .fmt。
        /// </summary>
        private static string ResolveName(string name, string fmt)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // Fmt is lower-cased and falls back to png, so "TIF" becomes ".tif".
            string ext = "." + (string.IsNullOrEmpty(fmt) ? "png" : fmt.ToLowerInvariant()); // png — 保险
            if (ext == ".jpeg") ext = ".jpg";                                                // 统一写 .jpg
            // A name that already ends in a known image extension is kept even if Fmt differs, so
            // "a.tif" stays as is. Any other suffix gets one added, so "a.psd" becomes
            // "a.psd.png".
            return name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".tif", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase)
                ? name : name + ext;
        }

        // 旧框架 SaveFormat: 0 JPG 1 PNG 2 PSD 3 TIFF 4 PDF 5 PSB
        private static string ExtensionFor(string legacyFormat)
        {
            // Numeric codes are matched after trimming. Anything else falls through to the keyword
            // checks below.
            if (string.IsNullOrEmpty(legacyFormat)) return "png";
            switch (legacyFormat.Trim().ToLowerInvariant())
            {
                case "0": return "jpg";
                case "1": return "png";
                case "3": return "tif";
                case "2": case "4": case "5": return "png"; // exportDocFile writes only jpg/tif/png
            }
            // Free-text formats are matched by substring, so "JPEG" gives "jpg". An unrecognised
            // format yields "png".
            string s = legacyFormat.ToLowerInvariant();
            if (s.Contains("jpg") || s.Contains("jpeg")) return "jpg";
            if (s.Contains("tif")) return "tif";
            if (s.Contains("png")) return "png";
            return "png";
        }

        // ==================================================================
        // 每种字段都把 number / 枚举名字符串 / 数字式字符串 / bool / 浮点都吃下来——
        // 判定不了的一律落到安全默认值，绝不因为脏值报错或乱摆。
        // ==================================================================
        private static string FitFor(JToken v)
        {
            // Null, missing or blank values mean "fill". Strings match numeric codes or keywords
            // in the order listed, so a string containing both "stretch" and "fill" becomes
            // "stretch".
            if (v == null || v.Type == JTokenType.Null || v.Type == JTokenType.Undefined) return "fill";
            if (v.Type == JTokenType.String)
            {
                string s = ((string)v).Trim().ToLowerInvariant();
                if (s.Length == 0) return "fill";
                if (s == "0" || s.Contains("stretch")) return "stretch";
                if (s == "1" || s.Contains("fill")) return "fill";
                if (s == "2" || s.Contains("contain") || s == "fit") return "contain";
                if (s == "3" || s.Contains("cover")) return "cover";
                return "fill";
            }
            // Non-string tokens go through IntOf, so 1, true and any unknown number give "fill",
            // and 2.6 rounds to 3 and gives "cover".
            int n = IntOf(v);
            switch (n) {
                case 0: return "stretch";
                case 2: return "contain";
                case 3: return "cover";
                default: return "fill";
            }
        }

        private static string AnchorFor(JToken v)
        {
            if (v == null || v.Type == JTokenType.Null || v.Type == JTokenType.Undefined) return "center";
            if (v.Type == JTokenType.String)
            {
                string raw = ((string)v).Trim().ToLowerInvariant();
                if (raw.Length == 0) return "center";
                int n;
                // Numeric strings use the same table as numbers, so "3" becomes "bottom-right".
                if (int.TryParse(raw, out n)) return AnchorName(n);
                // Both joined and hyphenated spellings are accepted. Bare "left", "right", "top"
                // and "bottom" take the middle of that edge, and any other word gives "center".
                switch (raw)
                {
                    case "bottomleft": case "bottom-left":   return "bottom-left";
                    case "bottomcenter": case "bottom-center": case "bottom": return "bottom-center";
                    case "bottomright": case "bottom-right": return "bottom-right";
                    case "middleleft": case "middle-left": case "left": return "middle-left";
                    case "middleright": case "middle-right": case "right": return "middle-right";
                    case "topleft": case "top-left":         return "top-left";
                    case "topcenter": case "top-center": case "top": return "top-center";
                    case "topright": case "top-right":       return "top-right";
                    default:                                  return "center";
                }
            }
            return AnchorName(IntOf(v));
        }

        /// <summary>
        /// Codes form three rows: 1–3 along the bottom, 4 and 6 in the middle, 7–9 along the top.
        /// Any other value, including 0 and 5, is center.
        /// </summary>
        private static string AnchorName(int n)
        {
            switch (n)
            {
                case 1: return "bottom-left";
                case 2: return "bottom-center";
                case 3: return "bottom-right";
                case 4: return "middle-left";
                case 6: return "middle-right";
                case 7: return "top-left";
                case 8: return "top-center";
                case 9: return "top-right";
                default: return "center";
            }
        }

        /// <summary>
        /// Integers pass through, floats use Math.Round (banker's rounding, so 2.5 gives 2), true
        /// gives 1, and trimmed numeric strings are parsed. Other types, and values that fail to
        /// convert, give 0.
        /// </summary>
        private static int IntOf(JToken v)
        {
            if (v == null) return 0;
            try {
                if (v.Type == JTokenType.Integer) return (int)v;
                if (v.Type == JTokenType.Float) return (int)Math.Round((double)v);
                if (v.Type == JTokenType.Boolean) return (bool)v ? 1 : 0;
                int n;
                if (v.Type == JTokenType.String && int.TryParse(((string)v).Trim(), out n)) return n;
            } catch { }
            return 0;
        }

        // 向前兼容：旧格式的替换项字段名。
        internal sealed class LegacyTextOp   { [JsonProperty("LayName")] public string Layer; [JsonProperty("ReplaceText")] public string Text; }
        /// <summary>
        /// Layout fields stay raw JTokens, so numbers, strings, booleans or null all deserialize
        /// and are interpreted later by FitFor, AnchorFor and IntOf.
        /// </summary>
        internal sealed class LegacyImageOp  { [JsonProperty("LayName")] public string Layer; [JsonProperty("ReplacePicture")] public string Src;
                                               [JsonProperty("Scale")] public JToken Scale;[JsonProperty("Aignment")] public JToken Alignment;
                                               [JsonProperty("Border")] public JToken Border;[JsonProperty("Angle")] public JToken Angle; }
    }

    /// <summary>
    /// Outcome of one job, reported back as JSON: the job id, the written file, elapsed
    /// milliseconds, and an error text when Ok is false.
    /// </summary>
    internal sealed class RenderResult
    {
        [JsonProperty("ok")] public bool Ok;
        [JsonProperty("job")] public string Job;
        [JsonProperty("file")] public string File;
        [JsonProperty("ms")] public long ElapsedMs;
        [JsonProperty("error")] public string Error;

        /// <summary>
        /// Formatting.None puts the whole result on a single line.
        /// </summary>
        public string ToJson() { return JsonConvert.SerializeObject(this, Formatting.None); }
    }
}
