using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace TalvoNo.Assistant
{
    /// <summary>运行环境自检：启动时采集一次，--compat 打印，启动日志也记一份。</summary>
    internal static class Compat
    {
        private static string _report;

        public static void Init()
        {
            StringBuilder sb = new StringBuilder();
            Line(sb, "系统", Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " (64 位)" : " (32 位)"));
            Line(sb, "进程", Environment.Is64BitProcess ? "64 位" : "32 位");
            Type mono = Type.GetType("Mono.Runtime");
            string monoVer = null;
            if (mono != null)
            {
                try
                {
                    var m = mono.GetMethod("GetDisplayName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    monoVer = m != null ? (string)m.Invoke(null, null) : "?";
                }
                catch { monoVer = "?"; }
            }
            Line(sb, "运行时", "CLR " + Environment.Version + (monoVer != null ? "，Mono " + monoVer : ""));
            Line(sb, "区域", CultureInfo.CurrentCulture.Name + "，ANSI 代码页 " + CodePage());
            Line(sb, "程序目录", AppDomain.CurrentDomain.BaseDirectory);
            Line(sb, "数据目录", AppPaths.Root + (Writable(AppPaths.Root) ? "（可写）" : "（不可写！）"));
            Line(sb, "临时目录", Path.GetTempPath() + (Writable(Path.GetTempPath()) ? "（可写）" : "（不可写！）"));
            string ps = Environment.OSVersion.Platform == PlatformID.Win32NT ? "可用" : "不可用（非 Windows：弹窗扫描与 COM 不可用，需配置 photoshop_path）";
            Line(sb, "Windows 接口", ps);
            _report = sb.ToString();
        }

        public static string PlainText()
        {
            if (_report == null) Init();
            return _report;
        }

        private static void Line(StringBuilder sb, string k, string v) { sb.Append(k).Append("：").Append(v).Append(Environment.NewLine); }

        private static string CodePage()
        {
            try { return CultureInfo.CurrentCulture.TextInfo.ANSICodePage.ToString(); } catch { return "?"; }
        }

        private static bool Writable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".w" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }
    }
}
