// stand-in for Microsoft.Web.WebView2.Core (WebView2 environment, core, cookie manager): fetches pages over HTTP and keeps the cookies servers set
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>A profile: its user data folder holds the cookie file, so cookies last between runs.</summary>
    public class CoreWebView2Environment
    {
        internal readonly string UserDataFolder;
        internal readonly CookieJar Cookies;

        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
            Directory.CreateDirectory(userDataFolder);
            Cookies = new CookieJar(Path.Combine(userDataFolder, "Cookies.txt"));
        }

        /// <summary>browserExecutableFolder and options are not used: there is no browser to start.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null)
        {
            string folder = string.IsNullOrEmpty(userDataFolder)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".WebView2")
                : userDataFolder;
            return Task.Run(() => new CoreWebView2Environment(folder));
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, object options = null)
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; }
        public Exception InitializationException { get; }

        internal CoreWebView2InitializationCompletedEventArgs(Exception error)
        {
            IsSuccess = error == null;
            InitializationException = error;
        }
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; }
        public string Value { get; }
        public string Domain { get; }

        internal CoreWebView2Cookie(Cookie c) { Name = c.Name; Value = c.Value; Domain = c.Domain; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly CookieJar jar;
        internal CoreWebView2CookieManager(CookieJar jar) { this.jar = jar; }

        /// <summary>Cookies that would be sent to uri; every cookie of the profile when uri is empty.</summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            return Task.FromResult(jar.For(string.IsNullOrEmpty(uri) ? null : new Uri(uri)).Select(c => new CoreWebView2Cookie(c)).ToList());
        }

        public void DeleteAllCookies() { jar.Clear(); }
    }

    /// <summary>The page core: Navigate fetches the address with GET, following redirects.</summary>
    public class CoreWebView2
    {
        private readonly CoreWebView2Environment env;
        /// <summary>Raised (on a worker thread) when a fetch ends, so the control can repaint.</summary>
        internal event Action PageChanged;

        internal CoreWebView2(CoreWebView2Environment env)
        {
            this.env = env;
            CookieManager = new CoreWebView2CookieManager(env.Cookies);
        }

        public CoreWebView2CookieManager CookieManager { get; }
        /// <summary>Address of the current page.</summary>
        public string Source { get; private set; } = "about:blank";
        /// <summary>Status line and text of the last page (read by the control's painting).</summary>
        internal string PageText { get; private set; } = "";

        public void Navigate(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri target)) throw new ArgumentException("not an absolute URI", nameof(uri));
            Source = target.AbsoluteUri;
            Task.Run(() =>
            {
                PageText = Fetch(target);
                PageChanged?.Invoke();
            });
        }

        /// <summary>GET with the profile's cookies; redirects are followed here so each hop's cookies are kept.</summary>
        private string Fetch(Uri target)
        {
            for (int hop = 0; ; hop++)
            {
                var req = (HttpWebRequest)WebRequest.Create(target);
                req.CookieContainer = env.Cookies.Container;
                req.AllowAutoRedirect = false;
                req.Timeout = 30000;
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse r) { resp = r; }
                catch (Exception ex) { return ex.Message; }
                using (resp)
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    env.Cookies.Keep(resp.Cookies);
                    Source = target.AbsoluteUri;
                    string location = resp.Headers["Location"];
                    if ((int)resp.StatusCode / 100 == 3 && !string.IsNullOrEmpty(location) && hop < 10)
                    {
                        target = new Uri(target, location);
                        continue;
                    }
                    return (int)resp.StatusCode + " " + resp.StatusDescription + "\n" + reader.ReadToEnd();
                }
            }
        }
    }

    /// <summary>The profile's cookies: a CookieContainer for requests plus a list saved to the cookie file.</summary>
    internal sealed class CookieJar
    {
        private readonly string file;
        private readonly List<Cookie> all = new List<Cookie>();
        internal CookieContainer Container { get; private set; } = new CookieContainer();

        internal CookieJar(string file)
        {
            this.file = file;
            if (!File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split('\t');
                if (f.Length < 5) continue;
                // A domain with a leading dot came from a Domain attribute; otherwise the cookie is host-only.
                bool host = !f[2].StartsWith(".");
                var c = host ? new Cookie(f[0], f[1], f[3]) : new Cookie(f[0], f[1], f[3], f[2]);
                if (long.TryParse(f[4], out long ticks) && ticks > 0) c.Expires = new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
                if (c.Expires != DateTime.MinValue && c.Expires < DateTime.Now) continue;
                if (host) Container.Add(new Uri("http://" + f[2] + "/"), c); else Container.Add(c);
                // The kept copy carries the host as its domain, as a response's host-only cookie does, so Keep replaces it.
                all.Add(host ? new Cookie(c.Name, c.Value, c.Path, f[2]) { Expires = c.Expires } : c);
            }
        }

        /// <summary>Takes the cookies a response set: replaces same name/domain/path, drops expired ones.</summary>
        internal void Keep(CookieCollection set)
        {
            lock (all)
            {
                foreach (Cookie c in set)
                {
                    all.RemoveAll(o => o.Name == c.Name && o.Domain == c.Domain && o.Path == c.Path);
                    if (!c.Expired) all.Add(c);
                }
                Save();
            }
        }

        internal List<Cookie> For(Uri uri)
        {
            lock (all)
            {
                if (uri == null) return all.Where(c => !c.Expired).ToList();
                return Container.GetCookies(uri).Cast<Cookie>().ToList();
            }
        }

        internal void Clear()
        {
            lock (all)
            {
                all.Clear();
                Container = new CookieContainer();
                Save();
            }
        }

        private void Save()
        {
            File.WriteAllLines(file, all.Select(c => string.Join("\t", c.Name, c.Value, c.Domain, c.Path,
                c.Expires == DateTime.MinValue ? "0" : c.Expires.ToUniversalTime().Ticks.ToString())));
        }
    }
}
