using System.Text;
using System.Text.RegularExpressions;
using Localization;

namespace 产品图片生成
{
    /// <summary>
    /// A keyword line of a title answer: the text after the keyword marker (BilingualName) and its
    /// Latin-script part (gjcen).
    /// </summary>
    public class ProductTitle
    {
        public string BilingualName { get; set; }
        public string gjcen { get; set; }

        public ProductTitle(string line)
        {
            string s = line ?? Strings.e();
            int i = s.IndexOf(Strings.Gf());
            if (i >= 0) s = s.Substring(i + Strings.Gf().Length);
            BilingualName = s.Trim();
            StringBuilder en = new StringBuilder();
            foreach (char c in BilingualName) en.Append(c < 128 ? c : ' ');
            gjcen = Regex.Replace(en.ToString(), @"\s+", " ").Trim();
        }
    }
}
