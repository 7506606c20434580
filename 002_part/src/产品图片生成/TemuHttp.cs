/*
 * Sends POST requests over TLS 1.2 with a client certificate loaded from disk and a fixed set of
 * headers, and returns the response body as a string. DoPostTM posts an ASCII-encoded form body
 * and picks the decoding charset from a numeric code, while DoPostM posts a multipart form and
 * takes the response encoding from the caller. Both share the certificate path, the inherited Code
 * header value and ReadResponse, which handles gzip, deflate or plain bodies; DoPostTM also sends
 * Vtk when it is set. Neither method throws: failures return Strings.e(), and HTTP error statuses
 * return the server's error body when one exists.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Localization;
using ads;
namespace 产品图片生成
{
    public class TemuHttp : HttpHelper
    {
        /// <summary>
        /// Built once per instance from the process's current working directory, not the
        /// executable's folder, so changing the working directory before construction changes which
        /// certificate file is read; the file is opened again on every request.
        /// </summary>
        private readonly string certFile = string.Concat(Environment.CurrentDirectory, Strings.Oo());
        
        /// <summary>
        /// p selects the charset used to decode the response: 0 is the system default, 1 is UTF-8,
        /// and 2 and 3 are named encodings; any other value keeps the default. The request body
        /// itself is always ASCII. msg goes into one request header, and refurl becomes the Referer
        /// only when it has non-whitespace text.
        /// </summary>
        public string DoPostTM(string url, string args, int p, string msg,string refurl)
        {
            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            Encoding encoding = Encoding.Default;

            try
            {
            switch (p)
            {
                case 0:
                    encoding = Encoding.Default;
                    break;
                case 1:
                    encoding = Encoding.UTF8;
                    break;
                case 2:
                    encoding = Encoding.GetEncoding(Strings.Od());
                    break;
                case 3:
                    encoding = Encoding.GetEncoding(Strings.OE());
                    break;
            }

                // These ServicePointManager settings are process-wide, so every call resets them
                // for all other HTTP requests in the process too; the callback accepts a server
                // certificate only when the platform reported no policy errors, and the protocol
                // is pinned to TLS 1.2.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.DefaultConnectionLimit = 512;
                ServicePointManager.CheckCertificateRevocationList = false;
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                
                // Encoding.ASCII turns each character outside the ASCII range into '?', so args
                // must already be URL-encoded or plain ASCII.
                byte[] bytes = Encoding.ASCII.GetBytes(args);
                httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Headers[Strings.NZ()] = Code;
                httpWebRequest.Headers[Strings.Oe()] = Strings.OF();
                httpWebRequest.Headers[Strings.Of()] = Strings.OG();
                httpWebRequest.Headers[Strings.Og()] = Strings.OH();
                httpWebRequest.Headers[Strings.Oh()] = Strings.OH();
                httpWebRequest.Headers[Strings.OI()] = Strings.Oi();
                httpWebRequest.Headers[Strings.OJ()] = Strings.Oj();
                httpWebRequest.Headers[Strings.OK()] = Strings.Ok();
                httpWebRequest.UserAgent = Strings.OL();
                httpWebRequest.Headers[Strings.Ol()] = msg;
                // The extra header is sent only when the inherited Vtk value is non-empty; an
                // empty value omits the header rather than sending a blank one.
                if (!string.IsNullOrEmpty(Vtk))
                {
                    httpWebRequest.Headers[Strings.OM()] = Vtk;
                }

                httpWebRequest.ContentType = Strings.Om();
                httpWebRequest.ServicePoint.ConnectionLimit = 300;
              
                httpWebRequest.Accept = Strings.ON();
                
                // Because the certificate file is loaded on each request, a missing or unreadable
                // file throws here and the method returns Strings.e() through the general catch.
                var certificate = new X509Certificate2(certFile);
                httpWebRequest.ClientCertificates.Add(certificate);
                httpWebRequest.Method = Strings.DF();
                httpWebRequest.ReadWriteTimeout = 40000;
                httpWebRequest.Timeout = 40000;
                // Redirects are not followed, so the caller gets the first response instead of the
                // redirect target's body.
                httpWebRequest.AllowAutoRedirect = false;
           

                // ContentLength must be set before GetRequestStream and must match the bytes
                // written; both come from the same array here.
                httpWebRequest.ContentLength = bytes.Length;
                if (!string.IsNullOrEmpty(refurl) && refurl.Trim().Length > 0)
                {
                    httpWebRequest.Referer = refurl;
                }

                Stream requestStream = httpWebRequest.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
                // GetResponse throws WebException for HTTP error statuses, which sends control to
                // the first catch.
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                // The body is read completely before Abort and Close release the connection.
                string result = ReadResponse(httpWebResponse, encoding);
                httpWebRequest.Abort();
                httpWebResponse.Close();

                return result;
            }
            catch (WebException ex)
            {
                // A WebException may still carry the server's reply; when it does, its body is
                // returned exactly like a success body, so callers cannot tell error from success
                // by the return value alone. With no reply, as after a timeout or a connection
                // failure, the result stays Strings.e().
                string result = Strings.e();
                try
                {
                    if (ex.Response != null)
                    {
                        result = ReadResponse((HttpWebResponse)ex.Response, encoding);
                    }
                }
                catch
                {
                    result = Strings.e();
                }
                // Each cleanup step is wrapped separately so a failing Abort cannot skip Close or
                // replace the result already chosen.
                try
                {
                    httpWebRequest?.Abort();
                }
                catch
                {
                }
                try
                {
                    httpWebResponse?.Close();
                }
                catch
                {
                }
                return result;
            }
            catch
            {
                // Any other failure, such as a bad URL or a certificate error, gives Strings.e()
                // after the same best-effort cleanup.
                try
                {
                    httpWebRequest?.Abort();
                }
                catch
                {
                }
                try
                {
                    httpWebResponse?.Close();
                }
                catch
                {
                }
                return Strings.e();
            }
        }

        /// <summary>
        /// Posts a multipart form; encoding is used only to decode the response, since the form
        /// supplies its own bytes. rurl is assigned as the Referer without the null or blank check
        /// that DoPostTM makes.
        /// </summary>
        public string DoPostM(string url, MsMultiPartFormData form, Encoding encoding, string rurl)
        {
            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            
            try
            {
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.DefaultConnectionLimit = 512;
                ServicePointManager.CheckCertificateRevocationList = false;
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
              
                httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Headers[Strings.NZ()] = Code;
                httpWebRequest.ServicePoint.ConnectionLimit = 300;
                httpWebRequest.Referer = rurl;
                httpWebRequest.Accept = Strings.ON();
                // The form's boundary is appended to the content type so the server can split the
                // parts written below.
                httpWebRequest.ContentType = Strings.Df() + form.Boundary;
                httpWebRequest.ProtocolVersion = HttpVersion.Version11;
                var certificate = new X509Certificate2(certFile);
                httpWebRequest.ClientCertificates.Add(certificate);
                httpWebRequest.Headers[Strings.Oe()] = Strings.OF();
                httpWebRequest.Headers[Strings.Of()] = Strings.OG();
                httpWebRequest.Headers[Strings.Og()] = Strings.OH();
                httpWebRequest.Headers[Strings.Oh()] = Strings.OH();
                httpWebRequest.Headers[Strings.OI()] = Strings.Oi();
                httpWebRequest.Headers[Strings.OJ()] = Strings.Oj();
                httpWebRequest.Headers[Strings.OK()] = Strings.Ok();
                httpWebRequest.UserAgent = Strings.OL();
                httpWebRequest.Method = Strings.DF();
                // The declared length comes from form.formData.Count while the written bytes come
                // from GetFormData(), so the two must agree in size; otherwise the write or the
                // request fails and the catch blocks return Strings.e().
                httpWebRequest.ContentLength = form.formData.Count;
               
                Stream requestStream = httpWebRequest.GetRequestStream();
                byte[] buffer = form.GetFormData().ToArray();
                requestStream.Write(buffer, 0, buffer.Length);
                requestStream.Close();
                httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                string result = ReadResponse(httpWebResponse, encoding);
                httpWebRequest.Abort();
                httpWebResponse.Close();

                return result;
            }
            catch (WebException ex)
            {
                // An error reply's body is decoded with the caller's encoding; any other failure
                // yields Strings.e().
                string result = Strings.e();
                try
                {
                    if (ex.Response != null)
                    {
                        result = ReadResponse((HttpWebResponse)ex.Response, encoding);
                    }
                }
                catch
                {
                    result = Strings.e();
                }
                try
                {
                    httpWebRequest?.Abort();
                }
                catch
                {
                }
                try
                {
                    httpWebResponse?.Close();
                }
                catch
                {
                }
                return result;
            }
            catch
            {
                try
                {
                    httpWebRequest?.Abort();
                }
                catch
                {
                }
                try
                {
                    httpWebResponse?.Close();
                }
                catch
                {
                }
                return Strings.e();
            }
        }

        /// <summary>
        /// Chooses a decompressor from the Content-Encoding header, which is null-coalesced to
        /// Strings.e() and lowercased so the match ignores case. The GZipStream branch is tested
        /// first, so a header containing both markers is read as gzip. The using blocks dispose the
        /// reader and stream, which also closes the response stream; a null response returns
        /// Strings.e().
        /// </summary>
        private static string ReadResponse(HttpWebResponse response, Encoding encoding)
        {
            if (response == null)
            {
                return Strings.e();
            }

            string contentEncoding = (response.ContentEncoding ?? Strings.e()).ToLower();

            if (contentEncoding.Contains(Strings.On()))
            {
                using (GZipStream gzipStream = new GZipStream(response.GetResponseStream(), CompressionMode.Decompress))
                using (StreamReader reader = new StreamReader(gzipStream, encoding))
                {
                    return reader.ReadToEnd();
                }
            }

            if (contentEncoding.Contains(Strings.OO()))
            {
                using (DeflateStream deflateStream = new DeflateStream(response.GetResponseStream(), CompressionMode.Decompress))
                using (StreamReader reader = new StreamReader(deflateStream, encoding))
                {
                    return reader.ReadToEnd();
                }
            }

            // Without a recognised marker, the body is read as-is with the given encoding.
            using (Stream responseStream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(responseStream, encoding))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
