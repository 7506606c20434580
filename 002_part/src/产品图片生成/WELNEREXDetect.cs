using System.IO;
using Localization;

namespace 产品图片生成
{
    /// <summary>
    /// Checks an SPU folder of rendered pictures. A category holding the collect marker (the
    /// IC() test the check tab uses) is a collect entry: it is not counted and never deleted.
    /// </summary>
    public static class WELNEREXDetect
    {
        public class Result
        {
            public bool Ok;
            public bool IsCollect;
            /// <summary>"" when Ok; otherwise "found/expected" pictures.</summary>
            public string Text = "";
        }

        /// <summary>
        /// Ok when the folder exists and holds the expected number of pictures (any number when
        /// expected is 0 or less, and for collect entries).
        /// </summary>
        public static Result Check(string dir, int expected, string category)
        {
            Result r = new Result { IsCollect = IsCollect(category) };
            int found = Directory.Exists(dir) ? WELNEREXImage.ListFiles(dir).Count : -1;
            r.Ok = found >= 0 && (r.IsCollect || expected <= 0 || found == expected);
            if (!r.Ok) r.Text = (found < 0 ? 0 : found).ToString() + "/" + expected.ToString();
            return r;
        }

        public static bool IsCollect(string category)
        {
            return !string.IsNullOrEmpty(category) && category.IndexOf(Strings.IC()) != -1;
        }

        /// <summary>A recorded problem (a failed check or a missing folder) means the SPU is to be deleted.</summary>
        public static bool NeedsDelete(string msg)
        {
            return !string.IsNullOrWhiteSpace(msg);
        }
    }
}
