/*
 * Pairs a file with the name of the directory it was listed under, keeping both the FileInfo and
 * its bare file name.
 */
using System.IO;

namespace 产品图片生成
{
    public class ProjectFile
    {
        private string fileName;
        private string directoryName;
        private FileInfo file;

        public string FileName { get => fileName; set => fileName = value; }
        /// <summary>
        /// 所属目录
        /// </summary>
        public string DirectoryName { get => directoryName; set => directoryName = value; }
        public FileInfo File { get => file; set => file = value; }
        public ProjectFile() { }
        /// <summary>
        /// DirectoryName takes only the last path segment via mbfl.Name, and FileName is fu.Name
        /// without its folder.
        /// </summary>
        public ProjectFile(DirectoryInfo mbfl, FileInfo fu) { DirectoryName = mbfl.Name; File = fu; FileName = fu.Name; }
    }
}
