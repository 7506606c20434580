using System.Collections.Generic;

namespace 产品图片生成
{
    /// <summary>
    /// One SPU of the catalog JSON (a List of these per product and date): where it sits
    /// (category / product / series / SPU), its pictures, collected texts and SKC/SKU split.
    /// </summary>
    public class ProductDraft
    {
        public string ProductCategory { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string SeriesName { get; set; }
        public string Date { get; set; }
        public string spumc { get; set; }
        public string Brand { get; set; }
        public string Catalog { get; set; }
        public string FirstStatus { get; set; }
        public string Message { get; set; }
        public bool IsCollected { get; set; }
        public bool HasImages { get; set; }
        public List<string> msclist { get; set; }
        public List<string> tpmclist { get; set; }
        public Dictionary<string, ProductImage> ImageMap { get; set; }
        public SpuEntry Spu { get; set; }

        public ProductDraft()
        {
            msclist = new List<string>();
            tpmclist = new List<string>();
            ImageMap = new Dictionary<string, ProductImage>();
            Spu = new SpuEntry();
        }

        /// <summary>The SPU and its SKC list.</summary>
        public class SpuEntry
        {
            public string spumc { get; set; }
            public List<SkcEntry> skclist { get; set; }

            public SpuEntry()
            {
                skclist = new List<SkcEntry>();
            }
        }
    }
}
