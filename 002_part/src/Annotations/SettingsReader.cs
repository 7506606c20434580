namespace Annotations
{
    /// <summary>Numeric settings from the client's config (WELNEREXAppCfg beside the program).</summary>
    internal static class SettingsReader
    {
        /// <summary>The key's value as an integer; def when it is absent, blank or not a number.</summary>
        public static int GetSettingInt(string key, int def)
        {
            try
            {
                string v = 产品图片生成.WELNEREXAppCfg.Get(System.AppDomain.CurrentDomain.BaseDirectory, key, null);
                int n;
                return v != null && int.TryParse(v.Trim(), out n) ? n : def;
            }
            catch { return def; }
        }
    }
}
