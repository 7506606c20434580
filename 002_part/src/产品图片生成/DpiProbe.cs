using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace 产品图片生成
{
    /// <summary>Process DPI awareness (Windows only) and a relayout of open forms after it changed.</summary>
    public static class DpiProbe
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

        /// <summary>Which awareness was applied: "per-monitor-v2", "system", or "" (not Windows / refused).</summary>
        public static string Applied { get; private set; } = "";

        /// <summary>Asks for per-monitor v2 awareness, falling back to system awareness (Windows 10 1703 and older).</summary>
        public static bool ApplyPerMonitorV2()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            try { if (SetProcessDpiAwarenessContext(PerMonitorAwareV2)) { Applied = "per-monitor-v2"; return true; } }
            catch (EntryPointNotFoundException) { }
            try { if (SetProcessDPIAware()) { Applied = "system"; return true; } }
            catch (EntryPointNotFoundException) { }
            return false;
        }

        /// <summary>Lays out and repaints every open form; returns how many.</summary>
        public static int ApplyToOpenForms()
        {
            int n = 0;
            foreach (Form f in Application.OpenForms)
            {
                if (f == null || f.IsDisposed) continue;
                f.PerformLayout();
                f.Invalidate(true);
                n++;
            }
            return n;
        }
    }
}
