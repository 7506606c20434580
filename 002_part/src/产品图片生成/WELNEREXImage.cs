using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace 产品图片生成
{
    /// <summary>The picture types the program reads (the ones GDI+ opens) and picture listing.</summary>
    public static class WELNEREXImage
    {
        /// <summary>Lower-case extensions with their dot.</summary>
        public static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

        /// <summary>Search patterns, one per extension ("*.jpg").</summary>
        public static readonly string[] Patterns = Extensions.Select(x => "*" + x).ToArray();

        /// <summary>True when the name ends with one of Extensions, ignoring case.</summary>
        public static bool IsImage(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string ext = Path.GetExtension(name).ToLowerInvariant();
            return Array.IndexOf(Extensions, ext) >= 0;
        }

        /// <summary>The pictures directly in dir, ordered by name; empty when dir is missing.</summary>
        public static List<FileInfo> ListFiles(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new List<FileInfo>();
            return new DirectoryInfo(dir).GetFiles().Where(f => IsImage(f.Name)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
