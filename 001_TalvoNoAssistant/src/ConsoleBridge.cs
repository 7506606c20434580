using System;
using System.Runtime.InteropServices;

namespace TalvoNo.Assistant
{
    /// <summary>WinExe 没有自己的控制台：命令行诊断时挂到父进程的控制台上输出。</summary>
    internal static class ConsoleBridge
    {
        private const int AttachParentProcess = -1;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int processId);

        public static bool TryAttach()
        {
            try
            {
                // 非 Windows 下进程本来就有标准输出，也没有 kernel32。
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
                return AttachConsole(AttachParentProcess);
            }
            catch { return false; }
        }
    }
}
