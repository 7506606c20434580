using System;
using System.Diagnostics;
using System.IO;
using Localization;

namespace 产品图片生成
{
    /// <summary>
    /// Where the client keeps its own files: everything lives in the folder Strings.EW() beside
    /// the program (logs in its Strings.mH() subfolder, as WELNEREXHelper and UpdateChecker use).
    /// </summary>
    public static class WELNEREXPaths
    {
        private const string CacheDirName = "cache";
        private const string ServerConfigName = "server.json";
        private const string PlcmName = "plcm.json";

        private static string BaseDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>The client's own data folder under exeDir.</summary>
        public static string DataDirOf(string exeDir) { return Path.Combine(exeDir ?? BaseDir, Strings.EW()); }

        /// <summary>A path inside the data folder; DataPath("") is the folder itself.</summary>
        public static string DataPath(string rel) { return Path.Combine(DataDirOf(BaseDir), rel ?? ""); }

        public static string LogDir() { return Path.Combine(DataDirOf(BaseDir), Strings.mH()); }

        public static string LogPath(string name) { return Path.Combine(LogDir(), name ?? ""); }

        /// <summary>A per-name cache path; the cache folder itself is created, the named entry is not.</summary>
        public static string CachePath(string name)
        {
            string dir = Path.Combine(DataDirOf(BaseDir), CacheDirName);
            try { Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, name ?? "");
        }

        public static string CacheDirOf(string exeDir) { return Path.Combine(DataDirOf(exeDir), CacheDirName); }

        public static string ServerConfigFile(string exeDir) { return Path.Combine(DataDirOf(exeDir), ServerConfigName); }

        public static string PlcmFile(string appDir) { return Path.Combine(DataDirOf(appDir), PlcmName); }

        /// <summary>
        /// Moves files that older builds kept directly beside the program into the data folder.
        /// A file already present at the new place wins; the old copy is then left alone.
        /// Returns the number of files moved.
        /// </summary>
        public static int MigrateAll(string exeDir)
        {
            int n = 0;
            if (string.IsNullOrEmpty(exeDir)) return 0;
            string[][] moves =
            {
                new[] { Path.Combine(exeDir, ServerConfigName), ServerConfigFile(exeDir) },
                new[] { Path.Combine(exeDir, PlcmName), PlcmFile(exeDir) },
                new[] { Path.Combine(exeDir, WELNEREXAppCfg.FileName), WELNEREXAppCfg.PathOf(exeDir) },
            };
            foreach (string[] m in moves)
            {
                try
                {
                    if (!File.Exists(m[0]) || File.Exists(m[1])) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(m[1]));
                    File.Move(m[0], m[1]);
                    n++;
                    AppGuard.Note("MigrateAll: " + m[0] + " -> " + m[1]);
                }
                catch (Exception ex) { AppGuard.Log("MigrateAll " + m[0], ex); }
            }
            return n;
        }

        /// <summary>
        /// Opens target in the file browser, or root when target is missing. Returns the folder
        /// opened, "" when neither exists or the browser could not be started.
        /// </summary>
        public static string OpenFolder(string target, string root)
        {
            foreach (string p in new[] { target, root })
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                string dir = p.Trim();
                if (!Directory.Exists(dir)) continue;
                try
                {
                    Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
                    return dir;
                }
                catch (Exception ex) { AppGuard.Log("OpenFolder " + dir, ex); return ""; }
            }
            return "";
        }
    }

    /// <summary>The program folder.</summary>
    public static class WELNEREXLocal
    {
        public static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    }
}
