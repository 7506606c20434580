using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace 产品图片生成
{
    /// <summary>
    /// Finds a product's template folder and checks the scheme lists against the template files on
    /// disk.
    /// </summary>
    public static class WELNEREXTplGate
    {
        /// <summary>
        /// A relative folderPath is taken from the template root's parent (the package folder); an
        /// absolute one counts only when it exists. Without a folderPath the default
        /// &lt;root&gt;\category\product is used when it exists. Returns "" when nothing resolves.
        /// </summary>
        public static string ResolveRoot(string templateRoot, string category, string product, string folderPath)
        {
            string root = Norm(templateRoot);
            string folder = Norm(folderPath);
            if (folder.Length > 0)
            {
                if (Path.IsPathRooted(folder)) return Directory.Exists(folder) ? folder : "";
                string parent = root.Length > 0 ? Path.GetDirectoryName(root) : null;
                return string.IsNullOrEmpty(parent) ? "" : Path.Combine(parent, folder);
            }
            if (root.Length == 0 || string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(product)) return "";
            string def = Path.Combine(root, category.Trim(), product.Trim());
            return Directory.Exists(def) ? def : "";
        }

        /// <summary>
        /// files holds "scheme\file" paths relative to folder, or null when no scheme is known. Ready
        /// needs the folder, and then every listed file on disk (at least one listed), or with no
        /// list at least one template file. State reads "found/listed" or, without a list, the
        /// count of template files.
        /// </summary>
        public static TplGateResult Check(string folder, List<string> files)
        {
            var r = new TplGateResult { AbsPath = folder ?? "" };
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) { r.State = "-"; return r; }
            string a = Localization.Strings.Ur(), b = Localization.Strings.US();
            try
            {
                r.PsdOnDisk = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                    .Count(f => f.EndsWith(a, StringComparison.OrdinalIgnoreCase) || f.EndsWith(b, StringComparison.OrdinalIgnoreCase));
            }
            catch { }
            if (files == null)
            {
                r.Ready = r.PsdOnDisk > 0;
                r.State = r.PsdOnDisk.ToString();
                return r;
            }
            var listed = files.Where(f => !string.IsNullOrWhiteSpace(f)).Select(Norm).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            r.Listed = listed.Count;
            r.Missing = listed.Count(f => !File.Exists(Path.Combine(folder, f)));
            r.Ready = r.Listed > 0 && r.Missing == 0;
            r.State = (r.Listed - r.Missing) + "/" + r.Listed;
            return r;
        }

        static string Norm(string p)
        {
            return (p ?? "").Trim().Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)
                .TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
