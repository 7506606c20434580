using System;
using System.Collections.Generic;
using System.Text;

namespace ads
{
    /// <summary>
    /// A multipart/form-data body for TemuHttp.DoPostM. formData always holds the whole body, closing
    /// delimiter included, so formData.Count (sent as Content-Length) equals the bytes GetFormData returns.
    /// </summary>
    public class MsMultiPartFormData
    {
        public readonly string Boundary = "----" + Guid.NewGuid().ToString("N");
        public readonly List<byte> formData = new List<byte>();

        public MsMultiPartFormData()
        {
            formData.AddRange(Encoding.ASCII.GetBytes("--" + Boundary + "--\r\n"));
        }

        /// <summary>The body as it will be written; its length is formData.Count.</summary>
        public List<byte> GetFormData()
        {
            return new List<byte>(formData);
        }
    }
}
