/*
 * Sends JSON requests to the online service over HttpWebRequest, using a base address, device key
 * and user id kept in static state. Configure copies those three values from a server config, and
 * Send reads them on every call. Send builds the URL, adds identity headers through ApplyIdentity,
 * writes any body, and returns the reply text read by ReadBody. When BaseUrl is still empty, the
 * address from Localization.Strings.Rh() is used instead.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace 产品图片生成
{
    /// <summary>
    /// 线上接口传输层：base_url 取自 WELNEREXServerConfig，Send 即 WELNEREXLogin/WELNEREXStore 的 Transport。
    /// Every request carries the device key and user id as the headers X-Device-Key and X-Uid.
    /// </summary>
    public static class ApiSession
    {
        public static string BaseUrl { get; internal set; } = "";
        public static string DeviceKey { get; internal set; } = "";
        public static long Uid { get; internal set; }

        public static void Configure(WELNEREXServerConfig config)
        {
            // A null config keeps the earlier values as they were.
            if (config == null) return;
            BaseUrl = config.NormalizedBase;
            DeviceKey = config.device_key ?? "";
            Uid = config.UserId;
        }

        public static void ApplyIdentity(HttpWebRequest req)
        {
            if (!string.IsNullOrEmpty(DeviceKey)) req.Headers["X-Device-Key"] = DeviceKey;
            // The uid header is left off while Uid is zero or negative.
            if (Uid > 0) req.Headers["X-Uid"] = Uid.ToString();
        }

        /// <summary>
        /// Returns the raw reply body, error statuses included (the envelope carries the error);
        /// null when no reply came back.
        /// </summary>
        public static string Send(string method, string path, string bodyJson)
        {
            string url = (string.IsNullOrEmpty(BaseUrl) ? Localization.Strings.Rh() : BaseUrl).TrimEnd('/') + path;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Timeout = 15000; req.ReadWriteTimeout = 30000; req.KeepAlive = false;
                ApplyIdentity(req);
                // GET never sends a body, even when bodyJson is set. A null bodyJson sends no body
                // for any method.
                if (bodyJson != null && !string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    byte[] buf = Encoding.UTF8.GetBytes(bodyJson);
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = buf.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(buf, 0, buf.Length);
                }
                using (var res = (HttpWebResponse)req.GetResponse()) return ReadBody(res);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // GetResponse throws WebException on non-success statuses. The response attached
                // to that exception is read just like a normal reply.
                using (var res = (HttpWebResponse)ex.Response) return ReadBody(res);
            }
            catch (Exception ex)
            {
                // Failures with no response, such as timeouts or name lookup errors, end up here.
                // The log call is wrapped so it cannot throw out of Send.
                try { AppGuard.Note("ApiSession " + method + " " + path + ": " + ex.Message); } catch { }
                return null;
            }
        }

        private static string ReadBody(HttpWebResponse res)
        {
            // The body is always decoded as UTF-8, whatever charset the reply declares.
            using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
        }
    }
}
