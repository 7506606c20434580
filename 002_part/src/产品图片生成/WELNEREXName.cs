using System.IO;

namespace 产品图片生成
{
    /// <summary>Output naming of rendered pictures.</summary>
    public static class WELNEREXName
    {
        /// <summary>A template's name: its file name without the extension.</summary>
        public static string TemplateName(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName ?? "").Trim();
        }

        /// <summary>
        /// The save name of the n-th picture of a product: template name, '-', n. The extension is
        /// left to the renderer (it follows SaveFormat).
        /// </summary>
        public static string SaveName(string templateName, int n)
        {
            return templateName + "-" + n.ToString();
        }
    }
}
