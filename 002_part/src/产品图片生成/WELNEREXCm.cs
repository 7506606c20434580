namespace 产品图片生成
{
    /// <summary>A size entry of a product record (cmlist); cmmc is its name.</summary>
    public class WELNEREXCm
    {
        public string cmmc { get; set; }
    }
}
