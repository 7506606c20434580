/*
 * Captures a snapshot of the run environment. The snapshot covers the OS and its bitness, the CLR
 * version (plus Mono when present), the culture pair, the base folder, and whether the data folder
 * accepts writes. It also records the primary screen size and the DPI. Init builds a new snapshot
 * and stores it, and Current returns the stored one or runs Init on first use. PlainText turns a
 * snapshot into one semicolon-separated line for logs. The screen, DPI, data-folder and Mono
 * probes each catch their own failure and record a fallback, so one failing probe does not stop
 * the others.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace 产品图片生成
{
    /// <summary>The run environment, taken once at start (Init) and written to the log and diagnostics.</summary>
    public sealed class Compat
    {
        public string Os { get; private set; }
        public string Runtime { get; private set; }
        public bool Is64Process { get; private set; }
        public string Culture { get; private set; }
        public string BaseDir { get; private set; }
        public bool DataWritable { get; private set; }
        public string Screen { get; private set; }
        public string Dpi { get; private set; }

        private static Compat current;

        /// <summary>The snapshot of the last Init (taken on first use when Init was not called).</summary>
        public static Compat Current { get { return current ?? Init(); } }

        public static Compat Init()
        {
            var c = new Compat
            {
                Os = Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " x64" : " x86"),
                Is64Process = Environment.Is64BitProcess,
                Culture = CultureInfo.CurrentCulture.Name + "/" + CultureInfo.CurrentUICulture.Name,
                BaseDir = AppDomain.CurrentDomain.BaseDirectory,
            };
            // Type.GetType returns null when Mono.Runtime does not exist, so mono also serves as
            // the Mono check.
            Type mono = Type.GetType("Mono.Runtime");
            string monoVer = null;
            if (mono != null)
            {
                // GetDisplayName is a non-public static method reached by reflection. If it is not
                // found, ?. yields null and Runtime shows "Mono ?".
                try { monoVer = (string)mono.GetMethod("GetDisplayName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.Invoke(null, null); }
                catch { }
            }
            c.Runtime = "CLR " + Environment.Version + (mono != null ? " Mono " + (monoVer ?? "?") : "");
            try
            {
                // The probe creates and deletes a uniquely named empty file. Any exception along
                // the way marks the data folder as not writable.
                string d = WELNEREXPaths.DataPath("");
                Directory.CreateDirectory(d);
                string probe = Path.Combine(d, ".w" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                c.DataWritable = true;
            }
            catch { c.DataWritable = false; }
            try { var b = System.Windows.Forms.Screen.PrimaryScreen.Bounds; c.Screen = b.Width + "x" + b.Height; } catch { c.Screen = "?"; }
            // This is the desktop's horizontal DPI followed by the mode DpiProbe applied, for
            // example "144 per-monitor-v2". The mode is omitted when none was applied.
            try { using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) c.Dpi = g.DpiX + (DpiProbe.Applied.Length > 0 ? " " + DpiProbe.Applied : ""); } catch { c.Dpi = "?"; }
            // Each Init replaces the earlier snapshot, so Current returns the newest one.
            current = c;
            return c;
        }

        public string PlainText()
        {
            var sb = new StringBuilder();
            sb.Append("os=").Append(Os)
              .Append("; runtime=").Append(Runtime).Append(Is64Process ? " 64-bit" : " 32-bit")
              .Append("; culture=").Append(Culture)
              .Append("; screen=").Append(Screen).Append(" dpi=").Append(Dpi)
              .Append("; dir=").Append(BaseDir)
              .Append("; data=").Append(DataWritable ? "writable" : "NOT writable");
            return sb.ToString();
        }
    }
}
