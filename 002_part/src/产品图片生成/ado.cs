/*
 * Builds a machine code for this computer and uses it in account login and registration calls sent
 * through a transport delegate that the host assigns. MachineCode asks MachineCodeProvider first,
 * then the cached value, then the local generator, and stores what it gets in a static cache.
 * Login and Register each build a JSON body with the user name, password and machine code, POST it
 * through Transport, and turn the reply into a WELNEREXLoginResult with ParseEnvelope.
 * FingerprintFromParts and RunMachineProbe work on pipe-joined hardware fields, and
 * FingerprintFromParts falls back to the host name when no field is usable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace 产品图片生成
{
    /// <summary>账号登录/注册与机器码</summary>
    public static class WELNEREXLogin
    {
        /// <summary>
        /// Takes an HTTP method, a path and a JSON body, and returns the raw response body, which
        /// ParseEnvelope then reads; a null or blank return becomes a "no response" error.
        /// </summary>
        public delegate string TransportDelegate(string method, string path, string bodyJson);

        /// <summary>
        /// Must be set before Login or Register is called; while it is null, both return a failure
        /// without calling MachineCode.
        /// </summary>
        public static TransportDelegate Transport;

        // 机器指纹取材脚本：UUID→主板序列号→CPU ProcessorId→MachineGuid→系统盘卷序列号，以 | 拼接输出
        private const string MachineProbe =
            "$ErrorActionPreference='SilentlyContinue'\n" +
            "$p=@()\n" +
            "try{ $p += (Get-CimInstance Win32_ComputerSystemProduct).UUID }catch{}\n" +
            "try{ $p += (Get-CimInstance Win32_BaseBoard).SerialNumber }catch{}\n" +
            "try{ $p += (Get-CimInstance Win32_Processor | Select-Object -First 1).ProcessorId }catch{}\n" +
            "try{ $p += (Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Cryptography' -Name MachineGuid).MachineGuid }catch{}\n" +
            "try{ $p += (Get-CimInstance Win32_LogicalDisk -Filter \"DeviceID='C:'\").VolumeSerialNumber }catch{}\n" +
            "[Console]::Out.Write(($p -join '|'))\n";

        /// <summary>
        /// Shared by every caller of MachineCode and written by steps 1 and 3; a non-empty provider
        /// result replaces any earlier value.
        /// </summary>
        private static string _cachedMachineCode;
        /// <summary>
        /// Each field is lowercased and then compared for an exact match against these entries; a
        /// matching field is dropped from the fingerprint.
        /// </summary>
        private static readonly string[] LocalFingerprintFillers = {
            "", "not available", "To be filled by O.E.M.", "Default string", "None",
            "00000000-0000-0000-0000-000000000000", "FFFFFFFF-FFFFFFFF-FFFFFFFF-FFFFFFFF",
            "null", "00000000", "FFFFFFFF", "Not Applicable"
        };
        /// <summary>机器码来源；非 null 且返回非空时优先采用并缓存</summary>
        public static Func<string> MachineCodeProvider = WELNEREXMachineCode.GenerateMachineCode;

        /// <summary>
        /// 机器码取数优先级：
        /// <para>1. MachineCodeProvider（返回非空时采用并缓存）；</para>
        /// <para>2. 已缓存的机器码；</para>
        /// <para>3. 本地算法 WELNEREXMachineCode.GenerateMachineCode。</para>
        /// </summary>
        public static string MachineCode()
        {
            // 1) 自定义来源
            if (MachineCodeProvider != null)
            {
                try
                {
                    // A null result becomes "", so a provider that returns null or whitespace
                    // falls through to the cache, just as one that throws does.
                    var m = (MachineCodeProvider() ?? "").Trim();
                    if (m.Length > 0) { _cachedMachineCode = m; return m; }
                }
                catch { /* 异常回落到下一级 */ }
            }

            // 2) 已缓存则复用
            if (!string.IsNullOrEmpty(_cachedMachineCode)) return _cachedMachineCode;

            // 3) 本地算法
            _cachedMachineCode = WELNEREXMachineCode.GenerateMachineCode();
            // This step calls GenerateMachineCode directly, not through the provider. Its cache is
            // separate from WELNEREXMachineCode.Code.
            return _cachedMachineCode;
        }

        /// <summary>
        /// 将以 | 分隔的原始字段去空格、剔除占位值、转大写后以 - 拼接；
        /// 全部无效时退化为 "HOST-" + 机器名。
        /// </summary>
        public static string FingerprintFromParts(string rawPipe)
        {
            var chunks = (rawPipe ?? "").Split('|');
            var parts = new List<string>();
            // Example: "abc | Not available |  | 1234" trims to "abc", "Not available", "" and
            // "1234"; the blank field is skipped and "not available" matches a filler, so the
            // result is "ABC-1234".
            foreach (var p in chunks)
            {
                var x = (p ?? "").Trim();
                if (x.Length == 0) continue;
                var lower = x.ToLowerInvariant();
                var junk = false;
                foreach (var f in LocalFingerprintFillers)
                {
                    if (lower == f) { junk = true; break; }
                }
                if (junk) continue;
                parts.Add(x.ToUpperInvariant());
            }
            // An empty or null input also ends up here; if reading the machine name throws, the
            // result is just "HOST-".
            if (parts.Count == 0)
            {
                var mn = "";
                try { mn = Environment.MachineName.Trim().ToUpperInvariant(); } catch { }
                return "HOST-" + mn;
            }
            return string.Join("-", parts.ToArray());
        }

        /// <summary>运行 PowerShell 探针取硬件字段（失败返回空串）</summary>
        private static string RunMachineProbe()
        {
            string script = "";
            try
            {
                // Eight hex characters from a new GUID give each run its own temp script name.
                script = Path.Combine(Path.GetTempPath(), "welnerex_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ps1");
                File.WriteAllText(script, MachineProbe, new UTF8Encoding(false));
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var proc = Process.Start(psi))
                {
                    // Standard output is read to the end before WaitForExit. Waiting first could
                    // block if the child fills the output pipe. The output is returned whether or
                    // not the process exits within 20 seconds.
                    var output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(20000);
                    return (output ?? "").Trim().Replace("\r", "");
                }
            }
            catch
            {
                return "";
            }
            finally
            {
                // The cleanup runs on success and on failure. The length check covers the case
                // where building the path threw before script was assigned.
                try { if (script.Length > 0 && File.Exists(script)) File.Delete(script); } catch { }
            }
        }

        /// <summary>登录</summary>
        public static WELNEREXLoginResult Login(string userName, string password)
        {
            if (Transport == null)
                return Fail("未配置传输层（请宿主注入 Bi_RUN.WELNEREXLogin.Transport）");
            var body = new JObject
            {
                ["UserName"] = userName ?? "",
                ["Password"] = password ?? "",
                ["MachineCode"] = MachineCode()
            };
            var r = ParseEnvelope(Transport("POST", "/api/client/v1/login", body.ToString(Formatting.None)));
            // A reply marked as success is still turned into a failure when it carries no positive
            // Uid, including when Uid is missing and defaults to 0. Register does not make this
            // check.
            if (r.Ok && r.Uid <= 0)
            {
                r.Ok = false;
                r.Error = "登录响应缺少账号信息";
            }
            return r;
        }

        /// <summary>注册</summary>
        public static WELNEREXLoginResult Register(string userName, string password)
        {
            if (Transport == null)
                return Fail("未配置传输层（请宿主注入 Bi_RUN.WELNEREXLogin.Transport）");
            var body = new JObject
            {
                ["UserName"] = userName ?? "",
                ["Password"] = password ?? "",
                ["MachineCode"] = MachineCode()
            };
            return ParseEnvelope(Transport("POST", "/api/client/v1/register", body.ToString(Formatting.None)));
        }

        /// <summary>解析网关信封 {ok,data,error}</summary>
        public static WELNEREXLoginResult ParseEnvelope(string body)
        {
            var r = new WELNEREXLoginResult();
            if (string.IsNullOrWhiteSpace(body))
            {
                r.Error = "未收到鉴权接口响应";
                return r;
            }
            JObject resp;
            try
            {
                resp = JObject.Parse(body);
            }
            catch
            {
                r.Error = "鉴权接口返回非 JSON 响应：" + Preview(body);
                return r;
            }
            // When "ok" is absent, "success" is used; when both are absent, the reply counts as a
            // failure.
            var ok = resp.Value<bool?>("ok") ?? resp.Value<bool?>("success") ?? false;
            if (!ok)
            {
                var code = resp.Value<int?>("error_code") ?? 0;
                var msg = (resp.Value<string>("error") ?? resp.Value<string>("msg") ?? "").Trim();
                // Uses "error", then "msg", and otherwise a code message. For example,
                // {"ok":false} gives "鉴权失败（code=0）".
                r.Error = msg.Length > 0 ? msg : ("鉴权失败（code=" + code + "）");
                return r;
            }
            var dataTok = resp["data"];
            // "result" is used only when "data" is missing or is not a JSON object.
            var data = (dataTok as JObject) ?? (resp["result"] as JObject);
            if (data == null)
            {
                r.Error = "鉴权成功但未返回账号信息";
                return r;
            }
            r.Ok = true;
            // Any missing field keeps its default of 0 or "", so a success can still carry Uid 0,
            // which Login then rejects.
            r.Uid = data.Value<int?>("Uid") ?? 0;
            r.UserName = data.Value<string>("UserName") ?? "";
            r.ExpireTime = data.Value<int?>("expireTime") ?? 0;
            r.VipExpireTime = data.Value<string>("vipExpireTime") ?? "";
            r.IsVip = data.Value<int?>("isVip") ?? 0;
            r.AsstQuota = data.Value<int?>("asstQuota") ?? 0;
            r.Points = data.Value<double?>("points") ?? 0;
            return r;
        }

        private static WELNEREXLoginResult Fail(string msg)
        {
            return new WELNEREXLoginResult { Ok = false, Error = msg };
        }

        private static string Preview(string body)
        {
            var s = (body ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Keeps error text short. For example, a 200-character HTML page becomes its first 80
            // characters plus "…", with line breaks replaced by spaces.
            if (s.Length > 80) return s.Substring(0, 80) + "…";
            return s;
        }
    }
}
