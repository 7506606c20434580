using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TalvoNo.Assistant
{
    /// <summary>
    /// 本机机器码。助手引用不到客户端 exe，这里照搬客户端 WELNEREXMachineCode（002 ado.cs）的算法：
    /// 同样的五项输入、同样的顺序与缺省值（WMI 失败记 "N/A"，MachineGuid 缺失记 ""），
    /// 同样的 SHA256 首尾异或折叠与 24 位大写 hex，两边对同一台机器给出同一个码。
    /// System.Management 经反射加载（本项目未引用它）；加载或查询失败就按客户端的失败值处理（Mono 下即如此）。
    /// </summary>
    internal static class ClientMachine
    {
        private static string _cached;

        public static string Code
        {
            get
            {
                if (!string.IsNullOrEmpty(_cached)) return _cached;
                _cached = ComputeStableHash(
                    Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID") +
                    Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber") +
                    Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId") +
                    Wmi("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'", "VolumeSerialNumber").Replace(" ", "") +
                    MachineGuid());
                return _cached;
            }
        }

        internal static string ComputeStableHash(string s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                for (int i = 0; i < 8; i++) hash[i] ^= hash[hash.Length - 1 - i];
                return BitConverter.ToString(hash, 0, 12).Replace("-", "").ToUpperInvariant();
            }
        }

        // 等价于 new ManagementObjectSearcher(query).Get() 里第一个非 null 的属性值。
        private static string Wmi(string query, string prop)
        {
            try
            {
                Type searcherType = Type.GetType("System.Management.ManagementObjectSearcher, System.Management, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", false);
                if (searcherType == null) return "N/A";
                using (IDisposable searcher = (IDisposable)Activator.CreateInstance(searcherType, query))
                using (IDisposable results = (IDisposable)searcherType.GetMethod("Get", Type.EmptyTypes).Invoke(searcher, null))
                {
                    foreach (object mo in (System.Collections.IEnumerable)results)
                    {
                        PropertyInfo indexer = mo.GetType().GetProperty("Item", new[] { typeof(string) });
                        object val = indexer.GetValue(mo, new object[] { prop });
                        if (val != null) return val.ToString();
                    }
                }
            }
            catch { }
            return "N/A";
        }

        private static string MachineGuid()
        {
            try
            {
                using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (reg != null)
                    {
                        object val = reg.GetValue("MachineGuid");
                        if (val != null) return val.ToString();
                    }
                }
            }
            catch { }
            return "";
        }
    }
}
