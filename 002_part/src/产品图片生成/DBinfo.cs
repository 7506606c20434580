/*
 * Holds one product record parsed from a multi-line text block. The three-argument constructor
 * splits the text into lines. Each line carrying the Strings.Gf() marker becomes a ProductTitle,
 * kept in gjclist and joined into KeywordsText. CategoryName is read from a line carrying the
 * Strings.GG() marker through ExtractBetween. GetENGJC then projects the parsed titles to their
 * gjcen values. The other properties are plain storage that the constructors only default, and
 * CustomerName, ProductTag and Remark are never filled from the parsed text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Localization;

namespace 产品图片生成 {
    public class DBinfo {
        private string customerName;
        private string skuname;
        private string productTag;
        /// <summary>
        /// Backing field of CategoryName. The constructor's parameter of the same name is the raw
        /// text, not this value, and is never stored as a whole.
        /// </summary>
        private string nr;
        private bool hasTranslatedKeywords;
        private bool useFtp;
        private string 关键词;
        private string 备注;
        private List<ProductTitle> 关键词对象集合;
        private List<string> 描述集合;
        /// <summary>
        /// Backing field of tokens; only the three-argument constructor sets it, so the
        /// parameterless one leaves it at 0.
        /// </summary>
        private int token;
        public string CustomerName {
            get {
                return this.customerName;
            }
            set {
                this.customerName = value;
            }
        }

        public string SkuName {
            get {
                return this.skuname;
            }
            set {
                this.skuname = value;
            }
        }

        public string ProductTag {
            get {
                return this.productTag;
            }
            set {
                this.productTag = value;
            }
        }

        public string CategoryName {
            get {
                return this.nr;
            }
            set {
                this.nr = value;
            }
        }

        public bool HasTranslatedKeywords {
            get {
                return this.hasTranslatedKeywords;
            }
            set {
                this.hasTranslatedKeywords = value;
            }
        }

        public bool UseFtp {
            get {
                return this.useFtp;
            }
            set {
                this.useFtp = value;
            }
        }

        public string KeywordsText {
            get {
                return this.关键词;
            }
            set {
                this.关键词 = value;
            }
        }

        public string Remark {
            get {
                return this.备注;
            }
            set {
                this.备注 = value;
            }
        }

        public List<ProductTitle> gjclist {
            get {
                return this.关键词对象集合;
            }
            set {
                this.关键词对象集合 = value;
            }
        }

        public List<string> msclist {
            get {
                return this.描述集合;
            }
            set {
                this.描述集合 = value;
            }
        }

        public int tokens {
            get {
                return this.token;
            }
            set {
                this.token = value;
            }
        }

        /// <summary>
        /// Leaves SkuName, CategoryName and CustomerName null and tokens at 0; the two lists are
        /// created empty so items can be added without a null check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DBinfo() {
            this.HasTranslatedKeywords = false;
            this.UseFtp = false;
            this.KeywordsText = Strings.e();
            this.Remark = Strings.e();
            this.gjclist = new List<ProductTitle>();
            this.msclist = new List<string>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DBinfo(string skuname, string nr, int token) {
            // Starts from the same defaults as the parameterless constructor, so KeywordsText
            // begins as the Strings.e() value that the title loop below compares against.
            this.HasTranslatedKeywords = false;
            this.UseFtp = false;
            this.KeywordsText = Strings.e();
            this.Remark = Strings.e();
            this.gjclist = new List<ProductTitle>();
            this.msclist = new List<string>();
            this.tokens = token;
            this.skuname = skuname;
            // Splitting on '\n' alone keeps any '\r' from CRLF text at the end of each line, and a
            // null nr throws here before any line is read.
            string[] array = nr.Split(new char[] { '\n' });

            for (int i = 0; i < array.Length; i++) {
                // The Gf test comes first and the category test uses else-if, so a line carrying
                // both markers is treated only as a title and never yields a category.
                if (array[i].IndexOf(Strings.Gf()) != -1) {
                    ProductTitle gjc = new ProductTitle(array[i]);
                    // The first title is assigned directly while KeywordsText still equals its
                    // Strings.e() start value, and each later one is appended after the
                    // Strings.eM() separator. Three titles A, B, C therefore give A, separator, B,
                    // separator, C in line order.
                    if (this.KeywordsText == Strings.e()) {
                        this.KeywordsText = gjc.BilingualName;
                    } else {
                        this.KeywordsText = this.KeywordsText + Strings.eM() + gjc.BilingualName;
                    }

                    this.gjclist.Add(gjc);
                } else if (array[i].IndexOf(Strings.GG()) != -1) {
                    // A later category line overwrites an earlier one, so the last marked line
                    // wins; with no such line CategoryName stays null.
                    this.CategoryName = this.ExtractBetween(array[i], Strings.Gg(), Strings.GH());
                }
            }
        }

        /// <summary>
        /// Returns the text after the first begin and before the first end that follows it. For str
        /// "a[b]c", begin "[" and end "]", the first Substring starts at 1+1=2 with length 5-1-1=3,
        /// giving "b]c", and the second cuts at index 1, giving "b". If end does not occur after
        /// begin, IndexOf returns -1 and Substring throws ArgumentOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ExtractBetween(string str, string begin, string end) {
            string text = str.Substring(str.IndexOf(begin) + begin.Length, str.Length - begin.Length - str.IndexOf(begin));
            return text.Substring(0, text.IndexOf(end));
        }

        /// <summary>
        /// Builds a new list holding each title's gjcen in gjclist order. With no titles it returns
        /// an empty list, and adding to or removing from the returned list does not change gjclist.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetENGJC() {
            List<string> list = new List<string>();

            foreach (ProductTitle gJC in this.gjclist) {
                list.Add(gJC.gjcen);
            }

            return list;
        }
    }
}
