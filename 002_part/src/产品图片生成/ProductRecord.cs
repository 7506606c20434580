namespace 产品图片生成
{
    /// <summary>
    /// A device of the rotation, made from a device-list line split on '-' (name, then address).
    /// It is the device list's own item; DeviceKey is its address.
    /// </summary>
    public class ProductRecord : WELNEREXDevices.Item
    {
        /// <summary>
        /// idx is the device's 1-based place in the rotation (callers number them; the record
        /// does not keep it). parts[0] is the name; the rest are joined again with '-', because
        /// the device list splits only at the first '-'.
        /// </summary>
        public ProductRecord(int idx, string[] parts)
        {
            Name = parts.Length > 0 ? parts[0].Trim() : "";
            Addr = parts.Length > 1 ? string.Join("-", parts, 1, parts.Length - 1).Trim() : "";
        }

        public string DeviceKey { get { return Addr; } }
    }
}
