/*
 * Reads and writes the device address list as one "name-address" line per entry in a subfolder of
 * the program folder, and validates and normalizes addresses. Load never throws and returns at
 * least one entry, falling back to a built-in default. Save rewrites the whole file through a
 * temporary file. ValidAddr and Save both pass addresses through NormalizeAddr first, so the
 * checked form and the stored form match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace 产品图片生成
{
    // ================== 设备服务器地址列表 ==================
    //
    // 文件格式：一行"名称-IP"，如 设备一-203.0.113.10:7735。结尾换行。
    // 名称不能含 '-'（IP 带端口所以按首个 '-' 切分）。

    public static class WELNEREXDevices
    {
        /// <summary>列表文件名。</summary>
        public const string FILE_NAME = "服务器IP.txt";

        /// <summary>列表文件路径（exeDir 为空则退回 exe 目录）。</summary>
        public static string PathOf(string exeDir)
        {
            // The file sits in the Dir() subfolder of the given folder, not directly beside the
            // exe.
            return Path.Combine(string.IsNullOrEmpty(exeDir) ? AppDomain.CurrentDomain.BaseDirectory : exeDir, Localization.Strings.Dir(), FILE_NAME);
        }

        /// <summary>解析列表文件为设备列表。异常/空 → 返回只含内置默认的列表（绝不抛）。</summary>
        public static List<Item> Load(string exeDir)
        {
            var list = new List<Item>();
            try
            {
                string file = PathOf(exeDir);
                if (!File.Exists(file))
                {
                    // A missing file yields one default entry and is not created here.
                    list.Add(new Item { Name = Localization.Strings.DefaultName(), Addr = Localization.Strings.DefaultAddr() });
                    return list;
                }
                foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
                {
                    string line = (raw ?? "").Trim();
                    // A leading byte-order mark character is removed so the first name is read
                    // cleanly.
                    if (line.Length > 0 && line[0] == '\uFEFF') line = line.Substring(1);
                    if (line.Length == 0) continue;                   // 空行跳过
                    int dot = line.IndexOf('-');
                    // Example: "Main-srv:7735" splits at index 4 into Name "Main" and Addr
                    // "srv:7735"; a line that starts with '-' has no name and is skipped.
                    if (dot <= 0) continue;                           // 没有 '-'（或名称为空）跳过
                    // The address is kept as read; normalization happens where it is used.
                    list.Add(new Item { Name = line.Substring(0, dot).Trim(), Addr = line.Substring(dot + 1).Trim() });
                }
            }
            catch { }
            if (list.Count == 0) list.Add(new Item { Name = Localization.Strings.DefaultName(), Addr = Localization.Strings.DefaultAddr() });
            return list;
        }

        /// <summary>写出列表文件（覆盖）——先写临时文件再替换，无 BOM。</summary>
        public static void Save(string exeDir, List<Item> items)
        {
            var sb = new StringBuilder();
            foreach (Item it in items)
            {
                string name = (it.Name ?? "").Trim().Replace("-", Localization.Strings.Dash());   // 名称里的 '-' 换掉
                string addr = NormalizeAddr(it.Addr);
                // Entries that end up with an empty name or address are not written.
                if (name.Length == 0 || addr.Length == 0) continue;
                sb.Append(name).Append('-').Append(addr).Append(Localization.Strings.Path());
            }
            string file = PathOf(exeDir);
            string dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Writing to a side file first leaves the old list intact if the write fails; the old
            // file is then deleted and the new one moved into its name.
            string tmp = file + Localization.Strings.SysTemp();
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }

        /// <summary>缺协议则补前缀、去尾部 /。</summary>
        public static string NormalizeAddr(string addr)
        {
            string r = (addr ?? "").Trim();
            if (r.Length == 0) return "";
            // The prefix is added only when the scheme marker is absent, so an address with any
            // scheme keeps it and ValidAddr then judges it.
            if (r.IndexOf(Localization.Strings.Scheme(), StringComparison.Ordinal) < 0) r = Localization.Strings.Scheme2() + r;
            return r.TrimEnd('/');
        }

        /// <summary>校验 IP：协议、主机名、端口（1~65535）。</summary>
        public static bool ValidAddr(string addr, out string why)
        {
            why = "";
            string a = NormalizeAddr(addr);
            if (a.Length == 0) { why = "IP 地址为空"; return false; }
            int si = a.IndexOf(Localization.Strings.Scheme(), StringComparison.Ordinal);
            // A marker at index 0 or none at all gives an empty protocol, which fails the next
            // check.
            string proto = si > 0 ? a.Substring(0, si).ToLowerInvariant() : "";
            if (proto != Localization.Strings.Proto8() && proto != Localization.Strings.Proto2()) { why = "协议必须为 http:// 或 https://"; return false; }
            string host = a.Substring(si + 3);
            int slash = host.IndexOf('/');
            // Example: if the part after the scheme is "srv:7735/api", cutting the path leaves
            // "srv:7735", the last colon is at 3, and port 7735 passes.
            if (slash >= 0) host = host.Substring(0, slash);            // 去 /api 等路径
            int colon = host.LastIndexOf(':');
            if (colon < 0) { why = "IP 后缺少 :端口（如 :7735）"; return false; }
            int port;
            // The port is checked before the host, so ":80" passes the port test and then fails as
            // an empty host.
            if (!int.TryParse(host.Substring(colon + 1), out port) || port <= 0 || port > 65535) { why = "端口不是 1~65535 的数字"; return false; }
            if (colon == 0) { why = "主机名为空"; return false; }
            return true;
        }

        /// <summary>一条 IP 记录：名称 + IP（含协议/端口）。</summary>
        public class Item
        {
            public string Name = "";
            public string Addr = "";
            /// <summary>
            /// Display text joins name and address with Sep(); it is not the file format, which
            /// uses '-'.
            /// </summary>
            public override string ToString() { return Name + Localization.Strings.Sep() + Addr; }
        }
    }
}
