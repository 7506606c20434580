/*
 * JSON-mapped records carried inside a render request: image placements onto layers, optional
 * rewrites of text layers, and the outputs to produce. Newtonsoft fills the public fields from the
 * lowercase property names. Fields absent from the JSON keep their initial values, so fit and
 * anchor default to "fill" and "center", and the numbers default to 0.
 */
using Newtonsoft.Json;

namespace TalvoNo.Assistant
{
    /// <summary>图层贴图指派（对齐 template.json 的 images 数组）。</summary>
    internal sealed class ImageOp
    {
        [JsonProperty("layer")] public string Layer;
        [JsonProperty("src")] public string Src;
        [JsonProperty("fit")] public string Fit = "fill";       // fill / contain
        [JsonProperty("anchor")] public string Anchor = "center"; // center / art
        [JsonProperty("angle")] public int Angle;
        [JsonProperty("border")] public int Border;
    }

    /// <summary>改写文字图层（可选）。</summary>
    internal sealed class TextOp
    {
        [JsonProperty("layer")] public string Layer;
        [JsonProperty("text")] public string Text;
        [JsonProperty("font")] public string Font;
        [JsonProperty("size")] public double Size;
        [JsonProperty("color")] public string Color;
    }

    /// <summary>要生成的成品类型（由包配置过滤，空则全部）。</summary>
    internal sealed class OutputOp
    {
        [JsonProperty("group")] public string Group;
        [JsonProperty("name")] public string Name;
    }
}
