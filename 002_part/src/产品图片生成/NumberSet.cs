/*
 * Holds one source file name with two '|'-separated value strings, keeping each both as raw text
 * and as a split list. Both constructors start from empty strings and empty lists, so unset parts
 * never read as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace 产品图片生成
{
    public class NumberSet
    {
        private string sourceFileName;
        private string secondaryNumbers;
        private string tathContent;
        private List<string> wbthItems;
        private List<string> tathItems;

        public string SourceFileName { get => sourceFileName; set => sourceFileName = value; }
        public string SecondaryNumbers { get => secondaryNumbers; set => secondaryNumbers = value; }
        public string tathnrs { get => tathContent; set => tathContent = value; }
        public List<string> wbthlist { get => wbthItems; set => wbthItems = value; }
        public List<string> tathlist { get => tathItems; set => tathItems = value; }

        public NumberSet()
        {
            SecondaryNumbers = "";
            tathnrs = "";
            wbthlist = new List<string>();
            tathlist = new List<string>();
        }
        /// <summary>
        /// earr needs at least three elements, and earr[1] and earr[2] must be non-null. Split
        /// keeps empty pieces: ["a.jpg", "x||y", ""] gives tathlist [x, "", y] and an empty
        /// wbthlist.
        /// </summary>
        public NumberSet(string[] earr)
        {
            SecondaryNumbers = "";
            tathnrs = "";
            wbthlist = new List<string>();
            tathlist = new List<string>();
            SourceFileName = earr[0];
            if (earr[1] != "")
            {
                tathnrs = earr[1];
                tathlist = earr[1].Split(new char[] { '|' }).ToList();
            }
            if (earr[2] != "")
            {
                SecondaryNumbers = earr[2];
                wbthlist = earr[2].Split(new char[] { '|' }).ToList();
            }
        }
    }
}
