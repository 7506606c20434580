using System.Collections.Generic;
using System.IO;

namespace 产品图片生成
{
    /// <summary>Scene pictures of one pattern number (tah) of a product (cpmc) in a category (cplb).</summary>
    public class SchemeBundle
    {
        public string tah { get; set; }
        public string cpmc { get; set; }
        public string cplb { get; set; }
        public string Route { get; set; }
        public List<FileInfo> sctplist { get; set; }

        public SchemeBundle()
        {
            sctplist = new List<FileInfo>();
        }
    }
}
