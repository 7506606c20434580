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
        private readonly byte[] closing;

        public MsMultiPartFormData()
        {
            closing = Encoding.ASCII.GetBytes("--" + Boundary + "--\r\n");
            formData.AddRange(closing);
        }

        /// <summary>Adds one part: a field, or a file when fileName is given.</summary>
        public void AddPart(string name, byte[] data, string fileName = null, string contentType = null)
        {
            var head = new StringBuilder("--" + Boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"");
            if (fileName != null) head.Append("; filename=\"" + fileName + "\"");
            head.Append("\r\n");
            if (!string.IsNullOrEmpty(contentType)) head.Append("Content-Type: " + contentType + "\r\n");
            head.Append("\r\n");
            formData.RemoveRange(formData.Count - closing.Length, closing.Length);
            formData.AddRange(Encoding.UTF8.GetBytes(head.ToString()));
            formData.AddRange(data ?? new byte[0]);
            formData.AddRange(Encoding.ASCII.GetBytes("\r\n"));
            formData.AddRange(closing);
        }

        /// <summary>The body as it will be written; its length is formData.Count.</summary>
        public List<byte> GetFormData()
        {
            return new List<byte>(formData);
        }
    }
}
