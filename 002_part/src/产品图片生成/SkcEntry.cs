using System.Collections.Generic;

namespace 产品图片生成
{
    /// <summary>An SKC of an SPU: its SKUs (skulist) or, without SKU pictures, its picture names (sku3list).</summary>
    public class SkcEntry
    {
        public string SkcName { get; set; }
        public string FolderName { get; set; }
        public List<SkuEntry> skulist { get; set; }
        public List<string> sku3list { get; set; }

        public SkcEntry()
        {
            skulist = new List<SkuEntry>();
            sku3list = new List<string>();
        }
    }

    /// <summary>An SKU: its name, its picture and the code after the '-' of the picture name.</summary>
    public class SkuEntry
    {
        public string SkuName { get; set; }
        public string PictureName { get; set; }
        public string ProductCode { get; set; }
    }
}
