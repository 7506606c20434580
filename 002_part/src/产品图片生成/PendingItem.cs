namespace 产品图片生成
{
    /// <summary>
    /// A row of the daily record: category, product, series and pattern number (cplb, cpmc, xlmc,
    /// tah), as tab fields or as one "cplb----cpmc----xlmc----tah" field (the form
    /// WELNEREXDelete.RemoveDailyLines matches). cpdm and msg are filled by the check.
    /// </summary>
    public class PendingItem
    {
        public string rq { get; set; }
        public string cplb { get; set; }
        public string cpmc { get; set; }
        public string xlmc { get; set; }
        public string tah { get; set; }
        public string cpdm { get; set; }
        public string msg { get; set; }

        public PendingItem(string[] fields, string date)
        {
            string[] f = fields.Length == 1 ? fields[0].Split(new string[] { "----" }, System.StringSplitOptions.None) : fields;
            rq = date;
            cplb = f.Length > 0 ? f[0].Trim() : "";
            cpmc = f.Length > 1 ? f[1].Trim() : "";
            xlmc = f.Length > 2 ? f[2].Trim() : "";
            tah = f.Length > 3 ? f[3].Trim() : "";
        }
    }
}
