namespace 产品图片生成
{
    /// <summary>
    /// This is the Text Replace Layer Class
    /// </summary>
    public class TxtRepLay
    {
        /// <summary>
        /// The Layer Name
        /// </summary>
        public string LayName { get; set; }

        /// <summary>
        /// The Replace Text
        /// </summary>
        public string ReplaceText { get; set; }
    }
}
