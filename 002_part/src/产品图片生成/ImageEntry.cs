namespace 产品图片生成
{
    /// <summary>
    /// One template of a template set: its settings row (mbxq) and its image file (mbwj).
    /// </summary>
    public class ImageEntry
    {
        public NumberSet mbxq { get; set; }
        public ProjectFile mbwj { get; set; }
    }
}
