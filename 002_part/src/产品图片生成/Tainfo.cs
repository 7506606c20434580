using System.Collections.Generic;
using System.IO;

namespace 产品图片生成
{
    /// <summary>
    /// One customer picture task: customer (kh), series folder (xlmc), product folder (bx), the
    /// pattern number (tah) and its pictures (talist). sfsc marks a task already in the ledger.
    /// </summary>
    public class Tainfo
    {
        public string kh { get; set; }
        public string xlmc { get; set; }
        public string bx { get; set; }
        public string tah { get; set; }
        public FileInfo tawj { get; set; }
        public List<FileInfo> talist { get; set; }
        public bool sfsc { get; set; }

        public Tainfo()
        {
            talist = new List<FileInfo>();
        }

        /// <summary>A task of one picture; its pattern number is the file name without extension.</summary>
        public Tainfo(FileInfo f, string kh, string xlmc, string bx)
        {
            this.kh = kh;
            this.xlmc = xlmc;
            this.bx = bx;
            tawj = f;
            tah = Path.GetFileNameWithoutExtension(f.Name);
            talist = new List<FileInfo> { f };
        }
    }
}
