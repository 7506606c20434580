/*
 * Builds a machine code from hardware and system identifiers: five readings are joined in a fixed
 * order and hashed down to 24 upper-case hex characters. Each reading falls back to a fixed value
 * when it cannot be read, so a code still comes out when WMI or the registry fails. Code computes
 * it once and then returns the cached string.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace 产品图片生成
{
    /// <summary>由 UUID/主板/CPU/系统盘/MachineGuid 取机器码，SHA256 折叠后取 12 字节</summary>
    public static class WELNEREXMachineCode
    {
        private static string _cachedCode;

        public static string Code
        {
            get
            {
                // There is no lock, so two threads calling at the same time may both compute the
                // code; the later assignment wins.
                if (!string.IsNullOrEmpty(_cachedCode)) return _cachedCode;
                _cachedCode = GenerateMachineCode();
                return _cachedCode;
            }
        }

        public static string GenerateMachineCode()
        {
            // The readings are joined with no separator, so changing their order or adding a
            // reading changes every machine's code.
            return ComputeStableHash(
                GetWmiProperty("Win32_ComputerSystemProduct", "UUID") +
                GetWmiProperty("Win32_BaseBoard", "SerialNumber") +
                GetWmiProperty("Win32_Processor", "ProcessorId") +
                GetDiskImageID() +
                GetMachineGuid());
        }

        /// <summary>
        /// 硬件稳定哈希：SHA256 后将第 0..7 字节与第 31..24 字节按位异或，
        /// 再取前 12 字节转 hex、去掉 '-'、转大写。
        /// </summary>
        public static string ComputeStableHash(string s)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                for (var i = 0; i < 8; i++)
                {
                    hash[i] ^= hash[hash.Length - 1 - i];
                }
                // Twelve bytes give 24 hex characters; BitConverter writes them as "AB-CD-…",
                // which is why the dashes are stripped.
                var hex = BitConverter.ToString(hash, 0, 12).Replace("-", "").ToUpperInvariant();
                return hex;
            }
        }

        private static string GetWmiProperty(string wmiClass, string propertyName)
        {
            try
            {
                // Only the first instance with a non-null value counts, so a class with several
                // instances, such as several processors, contributes just one reading.
                using (var searcher = new ManagementObjectSearcher("SELECT " + propertyName + " FROM " + wmiClass))
                using (var results = searcher.Get())
                {
                    foreach (var o in results)
                    {
                        var mo = (ManagementObject)o;
                        var val = mo[propertyName];
                        if (val != null) return val.ToString();
                    }
                }
            }
            catch { }
            // "N/A" is used when the query throws or finds no value, so that reading still adds a
            // fixed part to the hash input.
            return "N/A";
        }

        /// <summary>系统盘(C:)逻辑卷序列号作设备特征</summary>
        private static string GetDiskImageID()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'"))
                using (var results = searcher.Get())
                {
                    foreach (var o in results)
                    {
                        var mo = (ManagementObject)o;
                        var val = mo["VolumeSerialNumber"];
                        if (val != null) return val.ToString().Replace(" ", "");
                    }
                }
            }
            catch { }
            return "N/A";
        }

        private static string GetMachineGuid()
        {
            try
            {
                using (var reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (reg != null)
                    {
                        var val = reg.GetValue("MachineGuid");
                        if (val != null) return val.ToString();
                    }
                }
            }
            catch { }
            // Unlike the WMI readings, a missing MachineGuid adds nothing to the hash input, not
            // "N/A".
            return "";
        }
    }
}
