using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace TalvoNo.Assistant
{
    /// <summary>
    /// 助手配置：AppPaths.ConfigFile（JSON）。文件不存在时写出默认值；读坏了用默认值并记日志。
    /// photoshop_path 是一条命令：程序路径，可带参数（如 "mono /opt/x/ps-standin.exe"），
    /// 运行时把脚本文件路径追加为最后一个参数；留空则在常见安装位置找 Photoshop.exe。
    /// </summary>
    internal sealed class AppConfig
    {
        // 与客户端默认设备地址 Strings.lC() 的端口一致。
        [JsonProperty("port")] public int Port = 7735;
        // 客户端发的是旧字段名（ExportConfig），默认放行。
        [JsonProperty("allow_legacy_fields")] public bool AllowLegacyFields = true;
        [JsonProperty("assistant_idle_exit_ms")] public int AssistantIdleExitMs;
        [JsonProperty("assistant_idle_grace_ms")] public int AssistantIdleGraceMs = 1000;
        [JsonProperty("photoshop_path")] public string PhotoshopPath = "";
        [JsonProperty("task_interval_ms")] public int TaskIntervalMs = 1500;
        [JsonProperty("ps_timeout_ms")] public int PsTimeoutMs = 300000;
        [JsonProperty("ps_stall_ms")] public int PsStallMs = 20000;

        public static AppConfig Load()
        {
            string file = AppPaths.ConfigFile;
            try
            {
                if (File.Exists(file))
                {
                    AppConfig c = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(file, Encoding.UTF8));
                    if (c != null) return c;
                    Log.Write("配置为空，用默认值：" + file);
                    return new AppConfig();
                }
            }
            catch (Exception ex)
            {
                Log.Error("读取配置 " + file + "（用默认值）", ex);
                return new AppConfig();
            }
            AppConfig def = new AppConfig();
            try
            {
                AppPaths.Ensure();
                File.WriteAllText(file, JsonConvert.SerializeObject(def, Formatting.Indented), new UTF8Encoding(false));
                Log.Write("已写出默认配置：" + file);
            }
            catch (Exception ex) { Log.Error("写默认配置", ex); }
            return def;
        }

        /// <summary>把执行相关的设置推给 PsRunner。</summary>
        public void Apply()
        {
            PsRunner.Command = PhotoshopPath ?? "";
            PsRunner.TaskIntervalMs = Math.Max(0, TaskIntervalMs);
            PsRunner.TimeoutMs = PsTimeoutMs > 0 ? PsTimeoutMs : 300000;
            PsRunner.StallMs = PsStallMs > 0 ? PsStallMs : 20000;
        }
    }
}
