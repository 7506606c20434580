/*
 * Holds the settings for one render request and checks them before the render call. IsFour tells
 * the "design4" layout apart from all others, and EnsureUsable requires fewer fields for it.
 * SchemeKey joins Category, Product and Variant through WELNEREX.MakeKey. OnTick is the callback
 * used while polling.
 */
using System.Collections.Generic;

namespace 产品图片生成
{
    /// <summary>
    /// 渲染请求上下文。
    /// </summary>
    public class WELNEREXRenderCtx
    {
        public string Layout   = "design5";                     // 版式（5张 / 4张）
        public string Scene    = "full";                        // 场景
        public string Title    = "";                            // 标题
        public string Variant  = "";                            // 包名
        public string ProductCode = "";                         // 产品文件名
        public string ProductName = "";                         // 产品名称
        public string OutputRoot  = "";                         // 输出根
        public string TemplateRoot = "";                        // 模板根
        public string SourceRoot  = "";                         // 素材根
        public string Date     = "";                            // YYYYMMDD
        public string Category = "";                            // 晚装 / 沙滩 / ...
        public string Product  = "";                            // 产品
        public string Series   = "";                            // 系列
        public string Tier     = "";                            // 层级
        public int    SaveFormat = 0;                            // 保存格式
        public string IdemKey    = "";                          // 幂等键
        /// <summary>
        /// Layout is trimmed, null counts as empty, and case is ignored, so " Design4 " matches.
        /// "design5", blank or any other value counts as not four.
        /// </summary>
        public bool IsFour { get { return string.Equals((Layout ?? "").Trim(), "design4", System.StringComparison.OrdinalIgnoreCase); } }
        public string SchemeKey { get { return WELNEREX.MakeKey(Category, Product, Variant); } }

        /// <summary>渲染轮询回调。</summary>
        public System.Action<WELNEREXRenderPollResult> OnTick;

        /// <summary>调渲染前就绪检查：缺关键字段直接抛中文错误。</summary>
        public void EnsureUsable()
        {
            // Gathers every missing field and throws once, with names joined by "、". OutputRoot is
            // required for both layouts, while the other fields apply only outside design4, so a
            // design4 context with an empty OutputRoot lists only OutputRoot.
            var miss = new List<string>();
            bool four = IsFour;
            if (!four)
            {
                if (string.IsNullOrWhiteSpace(ProductName)) miss.Add("ProductName");
                if (string.IsNullOrWhiteSpace(Variant)) miss.Add("Variant");
            }
            if (string.IsNullOrWhiteSpace(OutputRoot)) miss.Add("OutputRoot");
            if (!four)
            {
                // Date is checked only for length 8, and any 8-character text passes without a
                // digit check.
                if (string.IsNullOrWhiteSpace(Date) || Date.Length != 8) miss.Add("Date(YYYYMMDD)");
                if (string.IsNullOrWhiteSpace(Category)) miss.Add("Category");
                if (string.IsNullOrWhiteSpace(Product)) miss.Add("Product");
            }
            if (miss.Count > 0) throw new System.Exception("渲染请求 缺必填: " + string.Join("、", miss.ToArray()) + "（Daily_Routine 注入；四张板固定模板见 WELNEREXRenderLayout.CS4）");
        }
    }
}
