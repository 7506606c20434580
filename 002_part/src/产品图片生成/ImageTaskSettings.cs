/*
 * Holds one image task's options: customer, series, category, SKU, tag, image count and two flags.
 * The constructor turns both flags off and gives msclist an empty list, so callers can add to it
 * without a null check.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace 产品图片生成
{
    public class ImageTaskSettings
    {

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ImageTaskSettings()
        {


            IsPriceCheckEnabled = false;
            UseSftp = false;
            msclist = new List<string>();
        }

        public string CustomerName { get; set; }

        public string SeriesName { get; set; }
        public string Category { get; set; }
        public string SkuName { get; set; }

        public string ShopTag { get; set; }//图案号

        public int ImageCount { get; set; } //保存时的描述数量

        public bool IsPriceCheckEnabled { get; set; }

        public bool UseSftp { get; set; }
        public List<String> msclist { get; set; }
    }
}
