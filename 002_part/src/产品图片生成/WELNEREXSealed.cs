/*
 * Encrypts text with Windows DPAPI under the local-machine scope and a fixed entropy, so any
 * account on the same machine can decrypt it but another machine cannot. Sealed files begin with a
 * marker line. Whole-file sealing puts one Base64 blob after the marker, while line logs put one
 * Base64 blob per record. Readers treat a file without the marker as plain text. Errors are
 * swallowed and reported as null, false or a partial list instead of thrown. MaskId hides the
 * middle digits of a numeric ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace 产品图片生成
{
    // 密封存储：信息用 Windows DPAPI（机器级）加密保护。
    // 密文文件首行：WELNEREX-SEALED-1（非密文文件视为旧版明文，兼容读取）。
    public static class WELNEREXSealed
    {
        private const string MagicLine = "WELNEREX-SEALED-1";
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("file-1");
        private static readonly UTF8Encoding NoBom = new UTF8Encoding(false);

        private static bool IsSealed(string first)
        {
            // A leading BOM character is stripped so the marker is still recognised after a BOM;
            // the match is ordinal and only at the start of the line.
            return first != null
                && first.TrimStart('\uFEFF').StartsWith(MagicLine, StringComparison.Ordinal);
        }

        /// <summary>将内容加密为密封文本。</summary>
        public static string SealToText(string content)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(content ?? "");
            byte[] enc = ProtectedData.Protect(bytes, Entropy,
                DataProtectionScope.LocalMachine);
            return MagicLine + "\r\n" + Convert.ToBase64String(enc) + "\r\n";
        }

        /// <summary>将内容加密写入文件（整文件密封）。写盘失败被吞。</summary>
        public static void SealFile(string path, string content)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // The sealed text is written to a side file first and the target is replaced only
                // afterwards, so a failed encryption or write leaves the old file in place.
                string tmp = path + ".sealtmp";
                File.WriteAllText(tmp, SealToText(content), NoBom);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch { }
        }

        /// <summary>读取文件并解密；返回 null 表示文件缺失或无法解密。
        /// 非密文文件按明文读取（兼容旧版）。</summary>
        public static string UnsealFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                // An existing empty file yields an empty string, while null is reserved for a
                // missing or undecryptable file.
                if (lines.Length == 0) return "";
                if (!IsSealed(lines[0])) return File.ReadAllText(path, Encoding.UTF8);
                var sb = new StringBuilder();
                // Lines after the marker are trimmed and concatenated, so a blob wrapped over
                // several lines still decodes as one.
                for (int i = 1; i < lines.Length; i++)
                    sb.Append((lines[i] ?? "").Trim());
                byte[] dec = ProtectedData.Unprotect(Convert.FromBase64String(sb.ToString()),
                    Entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(dec);
            }
            catch { return null; }
        }

        /// <summary>文件是否为本程序写入的密文文件。</summary>
        public static bool FileIsSealed(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                // Only the first line is read, so the check stays cheap on a large log.
                using (var sr = new StreamReader(path, Encoding.UTF8))
                    return IsSealed(sr.ReadLine());
            }
            catch { return false; }
        }

        /// <summary>
        /// 在加密日志文件里追加一条记录（每条记录单独加密为一行后追加）。
        /// </summary>
        public static void AppendSealedLine(string path, string line)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // The record is encrypted before the file is touched, so an encryption failure
                // leaves the file unchanged.
                byte[] bytes = Encoding.UTF8.GetBytes(line ?? "");
                byte[] enc = ProtectedData.Protect(bytes, Entropy,
                    DataProtectionScope.LocalMachine);
                // The marker is written when the file is missing or empty, and a legacy plain file
                // is first rewritten in sealed form. Each record is
                // encrypted separately, so one corrupt line cannot hide the others.
                string sep = (File.Exists(path) && new FileInfo(path).Length > 0)
                    ? "" : MagicLine + "\r\n";
                if (sep.Length == 0 && !FileIsSealed(path))
                {
                    var sealedText = new StringBuilder(MagicLine + "\r\n");
                    // Each old line becomes its own record in the original order; blank lines are
                    // encrypted too, so they come back as empty strings.
                    foreach (string old in File.ReadAllLines(path, Encoding.UTF8))
                        sealedText.Append(Convert.ToBase64String(ProtectedData.Protect(
                            Encoding.UTF8.GetBytes(old ?? ""), Entropy,
                            DataProtectionScope.LocalMachine))).Append("\r\n");
                    File.WriteAllText(path, sealedText.ToString(), NoBom);
                }
                File.AppendAllText(path, sep + Convert.ToBase64String(enc) + "\r\n",
                    NoBom);
            }
            catch { }
        }

        /// <summary>读取密封的逐行文件，返回解密后的行列表（非密文文件按完整
        /// 明文行解析）。</summary>
        public static List<string> ReadSealedLines(string path)
        {
            var list = new List<string>();
            try
            {
                if (!File.Exists(path)) return list;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                if (lines.Length == 0) return list;
                if (!IsSealed(lines[0]))
                {
                    // Plain files are returned line by line unchanged, blank lines included.
                    list.AddRange(lines);
                    return list;
                }
                for (int i = 1; i < lines.Length; i++)
                {
                    string b64 = (lines[i] ?? "").Trim();
                    // Blank lines are skipped, and an undecryptable line is dropped on its own, so
                    // the list can be shorter than the number of lines after the marker.
                    if (b64.Length == 0) continue;
                    try
                    {
                        byte[] dec = ProtectedData.Unprotect(Convert.FromBase64String(b64),
                            Entropy, DataProtectionScope.LocalMachine);
                        list.Add(Encoding.UTF8.GetString(dec));
                    }
                    catch { /* 单行解密失败跳过 */ }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// 掩盖 ID：两位及以下全部掩盖；三位保留首末位；更长时保留首位和末两位。
        /// </summary>
        public static string MaskId(long id)
        {
            try
            {
                // Works on the decimal text, so a negative ID keeps its minus sign as the first
                // character: 7 gives *, 123 gives 1*3, 123456 gives 1***56, and -45 gives -*5.
                string s = id.ToString();
                if (s.Length <= 2) return new string('*', s.Length);
                if (s.Length == 3) return s[0] + "*" + s[s.Length - 1];
                return s[0] + new string('*', s.Length - 3) + s.Substring(s.Length - 2);
            }
            catch { return "**"; }
        }
    }
}
