/*
 * Deletes leftover executables from the program's own directory on a background thread started at
 * launch. StartBackground spawns the thread. RunCleanup picks targets by wildcard patterns and
 * fixed names taken from Strings, and DeleteMatching expands each pattern into files. TryDelete
 * removes one file with retries and spares the running executable by name. GetCurrentExePath and
 * GetFileVersion supply the name and versions those checks use, and WriteLog appends each result
 * to a log file under the base directory. Every method swallows its own exceptions, so a failed
 * step is silently skipped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Localization;

namespace Annotations
{
    /// <summary>
    /// 启动后在后台线程静默清理程序目录中残留的旧可执行文件。
    /// </summary>
    internal static class UpdateChecker
    {
        private const string MainExeFileName = "产品图片生成.exe";  // 当前主可执行文件名
        private const string LegacyExeFileName = "client.exe";         // 历史可执行文件名

        /// <summary>启动后台清理线程，静默执行，不抛出异常。</summary>
        public static void StartBackground()
        {
            try
            {
                // IsBackground = true lets the process exit without waiting for this thread, so a
                // cleanup still running at shutdown is cut short.
                var thread = new Thread(() => RunCleanup())
                {
                    IsBackground = true,
                    Name        = Strings.mb()
                };
                thread.Start();
            }
            catch { }
        }

        /// <summary>清理逻辑：删除根目录中残留或版本不匹配的旧 exe。</summary>
        private static void RunCleanup()
        {
            try
            {
                var currentDir = AppDomain.CurrentDomain.BaseDirectory;
                if (string.IsNullOrEmpty(currentDir)) return;
                currentDir = currentDir.TrimEnd(Path.DirectorySeparatorChar);

                // An empty currentExeName turns off the keep-name check in TryDelete, so no file
                // is then skipped by name.
                var currentExePath  = GetCurrentExePath();
                var currentExeName  = string.IsNullOrEmpty(currentExePath)
                    ? "" : Path.GetFileName(currentExePath);
                // Either version is null when its file is missing or has no parsable FileVersion,
                // and the comparison below then treats null as permission to delete.
                var currentVersion  = GetFileVersion(currentExePath);
                var mainExeVersion  = GetFileVersion(Path.Combine(currentDir, Strings.mC()));

                // The first pattern spares the running executable by name; the second passes no
                // keep name, so every match is attempted.
                DeleteMatching(currentDir, Strings.mc(), currentExeName, null, Strings.mD());
                DeleteMatching(currentDir, Strings.md(), null, null, Strings.mE());
                TryDelete(Path.Combine(currentDir, Strings.me()), currentExeName, null, Strings.mF());

                // 同目录另一主程序文件的版本不晚于当前程序时才删除
                if (!string.Equals(currentExeName, Strings.mC(), StringComparison.OrdinalIgnoreCase))
                {
                    if (mainExeVersion == null || currentVersion == null
                        || mainExeVersion < currentVersion
                        || mainExeVersion == currentVersion)
                    {
                        TryDelete(Path.Combine(currentDir, Strings.mC()), currentExeName, null, Strings.mf());
                    }
                }
            }
            catch { }
        }

        /// <summary>按通配符匹配并尝试删除文件。</summary>
        private static void DeleteMatching(string dir, string pattern, string keepFileName, Version minVersion, string context)
        {
            try
            {
                // TopDirectoryOnly limits matches to the base folder itself. A missing folder
                // throws and is swallowed here, while each file's failure stays inside TryDelete,
                // so one locked file does not stop the rest.
                foreach (var path in Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly))
                    TryDelete(path, keepFileName, minVersion, context);
            }
            catch { }
        }

        /// <summary>删除单个文件：先确认不是保留文件，再检查版本，然后重试删除最多 3 次。</summary>
        private static void TryDelete(string path, string keepFileName, Version minVersion, string context)
        {
            try
            {
                if (!File.Exists(path)) return;

                var fileName = Path.GetFileName(path);
                if (!string.IsNullOrEmpty(keepFileName)
                    && string.Equals(fileName, keepFileName, StringComparison.OrdinalIgnoreCase))
                    return;

                // 若文件版本不低于最低版本，跳过（避免删除较新的文件）
                if (minVersion != null)
                {
                    var fileVersion = GetFileVersion(path);
                    // A file whose version cannot be read is still deleted, since only a known
                    // version at or above minVersion is skipped.
                    if (fileVersion != null && fileVersion >= minVersion) return;
                }

                // 最多重试 3 次，应对文件暂时被占用的情况
                for (var k = 0; k < 3; k++)
                {
                    try
                    {
                        // Clearing the attributes first removes ReadOnly, which would otherwise
                        // make File.Delete throw UnauthorizedAccessException.
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Delete(path);
                        // Success is judged by checking existence again. The 250 ms pause runs
                        // only after an exception, so three throwing attempts wait about 750 ms in
                        // total.
                        if (!File.Exists(path)) { WriteLog(Strings.mG() + context + Strings.de() + fileName); return; }
                    }
                    catch { Thread.Sleep(250); }
                }

                WriteLog("删除残留EXE失败: " + fileName);
            }
            catch { }
        }

        /// <summary>获取当前程序完整路径。优先用 Process.MainModule，失败用 ExecutablePath。</summary>
        private static string GetCurrentExePath()
        {
            try
            {
                var p = Process.GetCurrentProcess();
                // MainModule access can throw; the fallback is ExecutablePath. If both fail the
                // name is "", and that disables the keep-name check. Under Mono the main module is
                // the runtime itself, so there ExecutablePath names the program.
                if (p != null && p.MainModule != null && Type.GetType("Mono.Runtime") == null)
                    return p.MainModule.FileName;
            }
            catch { }

            try { return Application.ExecutablePath; }
            catch { }

            // With an empty path here, GetFileVersion returns null for the current program, which
            // makes RunCleanup's version test pass.
            return "";
        }

        /// <summary>读取文件版本号。文件不存在或无效返回 null。</summary>
        private static Version GetFileVersion(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                Version version;
                return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out version) ? version : null;
            }
            catch { return null; }
        }

        /// <summary>将清理结果写入本地日志文件。</summary>
        private static void WriteLog(string message)
        {
            try
            {
                // The log goes to a subfolder two levels below BaseDirectory, created on first
                // use. Each call opens, appends and closes the file, and failures are dropped so
                // logging never interrupts cleanup.
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Strings.EW(), Strings.mH());
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, Strings.mh()),
                    Strings.aH() + DateTime.Now.ToString(Strings.C()) + Strings.ah() + message + Strings.CA());
            }
            catch { }
        }
    }
}
