namespace 产品图片生成
{
    /// <summary>A picture of an SPU in the catalog JSON's ImageMap (keyed by file name).</summary>
    public class ProductImage
    {
        public string ProductName { get; set; }
        public string ImageUrl { get; set; }
        public string khname { get; set; }
        public string Brand { get; set; }
        public string ImagePath { get; set; }
        public long ImageSize { get; set; }
        public string mallid { get; set; }
    }
}
