using System.Collections.Generic;
using System.IO;

namespace 产品图片生成
{
    /// <summary>
    /// A product folder of the rename/copy tab with its planned main (ztlist), detail (xqlist)
    /// and SKU (skulist) pictures.
    /// </summary>
    public class ProductImageBatch
    {
        public string SeriesName { get; set; }
        public string ProductCode { get; set; }
        public string SourceNo { get; set; }
        public string ItemNo { get; set; }
        public string ReferenceCode { get; set; }
        public string khname { get; set; }
        public string plname { get; set; }
        public string Category { get; set; }
        public DirectoryInfo OutputFolder { get; set; }
        public bool IsFlagged { get; set; }
        public int TotalImages { get; set; }
        public List<ImageInfo> ztlist { get; set; }
        public List<ImageInfo> xqlist { get; set; }
        public List<ImageInfo> skulist { get; set; }

        public ProductImageBatch()
        {
            ztlist = new List<ImageInfo>();
            xqlist = new List<ImageInfo>();
            skulist = new List<ImageInfo>();
        }

        /// <summary>TotalImages becomes the number of files the copy writes: all three lists together.</summary>
        public void CountImages()
        {
            TotalImages = ztlist.Count + xqlist.Count + skulist.Count;
        }
    }

    /// <summary>A source picture (File, its number XCode, its name yname) and its planned name xname.</summary>
    public class ImageInfo
    {
        public FileInfo File { get; set; }
        public string XCode { get; set; }
        public string yname { get; set; }
        public string xname { get; set; }
        public int index { get; set; }

        public ImageInfo(FileInfo file, string no)
        {
            File = file;
            XCode = no;
            yname = file.Name;
        }
    }
}
