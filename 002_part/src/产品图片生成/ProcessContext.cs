namespace 产品图片生成
{
    /// <summary>
    /// The product being processed: its record, its templates, the customer and the output folder.
    /// </summary>
    public class ProcessContext
    {
        public ProductRecord3 plcm { get; set; }
        public BatchConfig mbxx { get; set; }
        public TaskBatch mb { get; set; }
        public string khname { get; set; }
        public string xl { get; set; }
        public string bx { get; set; }
        public string scbcml { get; set; }
    }
}
