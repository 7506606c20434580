/*
 * Tests TemuTPSCForm and its login window, AppLauncher's screenshot entry, and TemuHttp's two post
 * methods. Calls that open windows are made on the test thread, and a WinForms Timer, which ticks
 * through that thread's message loop, inspects and closes the windows they open. The HTTP tests
 * point TemuHttp at a loopback HttpListener started by Listen, which records each request in seen
 * and answers a fixed UTF-8 body, gzipped when asked. Dispose closes that listener, stops
 * StubServer, clears ApiSession.BaseUrl and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Localization;
using Xunit;
using 产品图片生成;

namespace Tests
{
    /// <summary>The marketplace window, its login window on the WebView2 stand-in, and TemuHttp.</summary>
    [Collection("login")]
    public class MarketTests : IDisposable
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        // A self-signed certificate (no key) for TemuHttp's certificate file; plain HTTP does not send it.
        const string Cert = "MIICBjCCAW+gAwIBAgIUa6sb5FeLSJrGgrcjeM3MMF58GxswDQYJKoZIhvcNAQELBQAwFDESMBAGA1UEAwwJMTI3LjAuMC4xMCAXDTI2MTIxNTIwMzIzM1oYDzIxMjYxMTIxMjAzMjMzWjAUMRIwEAYDVQQDDAkxMjcuMC4wLjEwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBAPMCO+yKkb8jEWsxMVyWNWuNOD3tBASrEW6dJ2AJ1p8i2lw1YsDq1OqXGqsynQr1SO3jg3I4Kq4eA1je8lVk1JFKqEEZgI6e7NIsd5GHmI9kyKLAbO11NY7thoI3b/gDl+gkXeGMFz6RWUWSIeVG3QzDJDOxVCFKRNhyg06sugIhAgMBAAGjUzBRMB0GA1UdDgQWBBS+tJ/pIDoaEXfWvCnxiI/EGxBWFjAfBgNVHSMEGDAWgBS+tJ/pIDoaEXfWvCnxiI/EGxBWFjAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBACeZIeJl3IQdaz2OLD7JB6ZXCUP/4M6FvcbfmvilHmz9P0ZJHBejUF2GrqqFXRQUulukFsSLypOpWVuMzO+FXiAClOJyY/kKfZCo251p+1phhOh7IR7ImERPp9KZCp5C8426U6zg3qUjkQMDZ/rts0MT8iz1Ek3srePrhwZVdsW+";

        readonly string dir = Path.Combine(Path.GetTempPath(), "market-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by Listen; each test calls Listen at most once, and Dispose closes it.
        /// </summary>
        HttpListener listener;
        /// <summary>
        /// Method, headers and body of each request, in arrival order.
        /// </summary>
        readonly List<(string Method, NameValueCollection Headers, byte[] Body)> seen = new List<(string, NameValueCollection, byte[])>();

        public MarketTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            try { listener?.Close(); } catch { }
            StubServer.Server.Stop();
            ApiSession.BaseUrl = "";
            try { Directory.Delete(dir, true); } catch { }
        }

        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);

        static void Pump(Func<bool> done, int ms = 15000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        }

        [Fact]
        public void Window_opens_from_the_main_window_and_the_shot_flag_on_each_page()
        {
            var shot = typeof(Annotations.AppLauncher).GetMethod("ShotTemuForm", Any);
            // One image per page value, the empty one included; each must be non-empty.
            foreach (string page in new[] { Strings.NZ(), Strings.GL(), "" })
            {
                string png = Path.Combine(dir, "p" + page + ".png");
                shot.Invoke(null, new object[] { png, page });
                Assert.True(new FileInfo(png).Length > 0, page);
            }
            TemuTPSCForm.ShotMode = TemuTPSCForm.ShotCookieStart = false;

            // A main form with a fresh user and a config file inside the temp folder.
            var main = new Form1 { user = new ads.User(), config = new WELNEREXConfig(Path.Combine(dir, "main.ini")) };
            TemuTPSCForm opened = null;
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            // Once the window is visible the tick closes it, which lets OpenTemuToolbar return.
            t.Tick += delegate
            {
                opened = Application.OpenForms.OfType<TemuTPSCForm>().FirstOrDefault();
                if (opened != null && opened.Visible) { t.Stop(); opened.Close(); }
            };
            t.Start();
            typeof(Form1).GetMethod("OpenTemuToolbar", Any).Invoke(main, new object[] { null, EventArgs.Empty });
            t.Dispose();
            Assert.NotNull(opened);
            // The window must get the main form's own config object.
            Assert.Same(main.config, opened.config);
            main.Dispose();
        }

        [Fact]
        public void Login_page_cookies_are_exported_into_the_window_and_cleared()
        {
            // The WebView2 stand-in (stubs/webview2) must be the one built in; the real control shows a blocking warning on Linux.
            Assert.Equal("Microsoft.Web.WebView2.WinForms", typeof(Microsoft.Web.WebView2.Core.CoreWebView2Environment).Assembly.GetName().Name);
            TemuTPSCForm.ShotMode = TemuTPSCForm.ShotCookieStart = false;
            ApiSession.BaseUrl = "http://127.0.0.1:" + StubServer.Server.Start(0, dir);
            // The login profile folder is deleted so the first start begins with no cookies.
            string profile = WELNEREXPaths.CachePath(Strings.aeh());
            if (Directory.Exists(profile)) Directory.Delete(profile, true);
            var cfg = new WELNEREXConfig(Path.Combine(dir, "cfg.ini"));
            var firstJar = new List<string>();
            // Three starts of the login window on one profile: the cookies of the first come back each time; the last clears them.
            for (int start = 0; start < 3; start++)
            {
                string inJar = null, exported = null, status = null; int left = -1;
                using (var w = new TemuTPSCForm { config = cfg })
                {
                    w.Show();
                    w.ShotShowCookie();
                    var t = new System.Windows.Forms.Timer { Interval = 100 };
                    var end = DateTime.Now.AddSeconds(20);
                    t.Tick += delegate
                    {
                        // Message boxes are closed so they cannot hold up the login window.
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(x => x.GetType().Name == "MessageBoxForm").ToList()) box.Close();
                        var login = Application.OpenForms.OfType<TemuLoginWebViewForm>().FirstOrDefault();
                        if (login == null) return;
                        var core = Field<Microsoft.Web.WebView2.WinForms.WebView2>(login, "webView").CoreWebView2;
                        var jar = core?.CookieManager.GetCookiesAsync(Strings.ahp()).Result;
                        // Acts only once both cookies exist and the export button is enabled.
                        if (jar != null && jar.Count == 2 && Field<Button>(login, "btnGetCookie").Enabled)
                        {
                            t.Stop();
                            inJar = string.Join("; ", jar.Select(c => c.Name + "=" + c.Value));
                            Field<Button>(login, "btnGetCookie").PerformClick();
                            // Read right after the click, so the export must complete during it.
                            exported = w.Http.Code;
                            if (start == 2) Field<Button>(login, "btnClearSite").PerformClick();
                            // Cookies left after the export, and after the clear on the third
                            // start.
                            left = core.CookieManager.GetCookiesAsync(Strings.ahp()).Result.Count;
                            status = Field<Label>(login, "lbl").Text;
                            login.Close();
                        }
                        else if (DateTime.Now > end) { t.Stop(); status = Field<Label>(login, "lbl").Text; login.Close(); }
                    };
                    t.Start();
                    // Opens the login window; the call returns once the tick closes it.
                    Field<Button>(w, "loginButton").PerformClick();
                    t.Dispose();
                    Assert.True(inJar != null, status);
                    // Export format: name=value pairs of the login host's cookies, joined as a Cookie header.
                    Assert.Equal(inJar, exported);
                    // Two pairs named sid and did, in either order, each with 32 lowercase hex
                    // digits.
                    Assert.Matches("^(sid|did)=[0-9a-f]{32}; (sid|did)=[0-9a-f]{32}$", exported);
                    Assert.Equal(exported, Field<TextBox>(w, "cookieBox").Text);
                    // The export is also stored in the config under the key Strings.NZ().
                    Assert.Equal(exported, cfg.get(Strings.NZ()));
                    if (start == 0) firstJar.AddRange(exported.Split(';').Select(x => x.Trim()));
                    // Compared ignoring order: every start must bring back the first start's
                    // cookies.
                    Assert.Equal(firstJar.OrderBy(x => x), exported.Split(';').Select(x => x.Trim()).OrderBy(x => x));
                }
                // The clear emptied the jar, and the label shows Strings.OS().
                if (start == 2) { Assert.Equal(0, left); Assert.Equal(Strings.OS(), status); }
            }
        }

        TemuHttp NewHttp()
        {
            // Written at dir joined directly with Strings.Oo(), with no separator added.
            File.WriteAllBytes(dir + Strings.Oo(), Convert.FromBase64String(Cert));
            string old = Environment.CurrentDirectory;
            // The current directory is switched only while TemuHttp is built, and restored even if
            // that throws.
            Environment.CurrentDirectory = dir;
            try { return new TemuHttp { Code = "sid=1; did=2", Vtk = "tk" }; }
            finally { Environment.CurrentDirectory = old; }
        }

        /// <summary>A loopback server that records each request and answers "é" in UTF-8, gzipped for ?gz.</summary>
        string Listen()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // A local copy, so the thread keeps serving this listener.
            var l = listener;
            new Thread(() =>
            {
                while (l.IsListening)
                {
                    try
                    {
                        // Blocks until a request arrives; it throws once the listener is closed.
                        var c = l.GetContext();
                        var ms = new MemoryStream(); c.Request.InputStream.CopyTo(ms);
                        lock (seen) seen.Add((c.Request.HttpMethod, c.Request.Headers, ms.ToArray()));
                        // "é" is two UTF-8 bytes, C3 A9.
                        byte[] reply = Encoding.UTF8.GetBytes("é");
                        if (c.Request.Url.Query.Contains("gz"))
                        {
                            var z = new MemoryStream();
                            // leaveOpen keeps z readable after the GZipStream is disposed, which
                            // writes the gzip trailer.
                            using (var g = new GZipStream(z, CompressionMode.Compress, true)) g.Write(reply, 0, reply.Length);
                            reply = z.ToArray();
                            c.Response.AddHeader("Content-Encoding", "gzip");
                        }
                        c.Response.OutputStream.Write(reply, 0, reply.Length);
                        c.Response.Close();
                    }
                    catch { if (!l.IsListening) return; }
                }
            }) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + port + "/";
        }

        [Fact]
        public void DoPostTM_sends_the_headers_and_body_and_decodes_each_reply_encoding()
        {
            string url = Listen();
            var http = NewHttp();
            // Mode 1 decodes the reply as UTF-8.
            Assert.Equal("é", http.DoPostTM(url, "a=1&b=%E4", 1, "m1", "http://127.0.0.1/ref"));
            // Mode 2 reads each byte as one character, so C3 A9 becomes "Ã©".
            Assert.Equal("Ã©", http.DoPostTM(url, "x", 2, "m", ""));
            // Mode 3 turns each non-ASCII byte into '?'.
            Assert.Equal("??", http.DoPostTM(url, "x", 3, "m", ""));
            Assert.Equal(Encoding.Default.GetString(Encoding.UTF8.GetBytes("é")), http.DoPostTM(url, "x", 0, "m", ""));
            // A gzipped reply is decompressed before decoding.
            Assert.Equal("é", http.DoPostTM(url + "?gz", "x", 1, "m", ""));
            // An unreachable server yields an empty string, not an exception.
            Assert.Equal("", http.DoPostTM("http://127.0.0.1:1/", "x", 1, "m", ""));

            // The first call; the unreachable call never reached this listener.
            var r = seen[0];
            Assert.Equal(Strings.DF(), r.Method);
            Assert.Equal("a=1&b=%E4", Encoding.ASCII.GetString(r.Body));
            // Code, Vtk and the third argument each arrive in their own header; the fixed headers
            // match their Strings values.
            Assert.Equal("sid=1; did=2", r.Headers[Strings.NZ()]);
            Assert.Equal("tk", r.Headers[Strings.OM()]);
            Assert.Equal("m1", r.Headers[Strings.Ol()]);
            Assert.Equal(Strings.OF(), r.Headers[Strings.Oe()]);
            Assert.Equal(Strings.Om(), r.Headers["Content-Type"]);
            Assert.Equal(Strings.ON(), r.Headers["Accept"]);
            Assert.Equal(Strings.OL(), r.Headers["User-Agent"]);
            Assert.Equal("http://127.0.0.1/ref", r.Headers["Referer"]);
            // An empty referer sends no Referer header at all.
            Assert.Null(seen[1].Headers["Referer"]);
        }

        [Fact]
        public void DoPostM_sends_the_multipart_body_with_its_boundary_and_reads_a_gzip_reply()
        {
            string url = Listen();
            // A form with no parts added.
            var form = new ads.MsMultiPartFormData();
            Assert.Equal("é", NewHttp().DoPostM(url + "?gz", form, Encoding.UTF8, "http://127.0.0.1/r"));
            var r = seen.Single();
            // The boundary is appended to Strings.Df(), and the length and body match the form's
            // bytes exactly.
            Assert.Equal(Strings.Df() + form.Boundary, r.Headers["Content-Type"]);
            Assert.Equal(form.formData.Count.ToString(), r.Headers["Content-Length"]);
            Assert.Equal(form.GetFormData().ToArray(), r.Body);
            Assert.Equal("sid=1; did=2", r.Headers[Strings.NZ()]);
            // Unlike DoPostTM, the multipart post sends no header for Vtk.
            Assert.Null(r.Headers[Strings.OM()]);
        }
    }
}
