// stand-in for the product's own server: HTTP listener, attribute routes, request/reply types and file store
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    /// <summary>Marks a static handler <c>object X(Req r)</c>; a path ending in "*" matches that prefix.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class RouteAttribute : Attribute
    {
        public string Method { get; }
        public string Path { get; }
        public RouteAttribute(string method, string path) { Method = method.ToUpperInvariant(); Path = path; }
    }

    public sealed class Req
    {
        public string Method, Path, Body;
        public byte[] BodyBytes;
        public NameValueCollection Query, Headers;
        /// <summary>Request cookies by name (null when absent).</summary>
        public NameValueCollection Cookies;
        /// <summary>Body parsed as a JSON object, or null.</summary>
        public JObject Json;
    }

    /// <summary>A non-JSON (or non-200) answer. Text is sent as UTF-8 when Bytes is null.</summary>
    public sealed class Reply
    {
        public int Status = 200;
        public string ContentType = "text/plain; charset=utf-8";
        public byte[] Bytes;
        public string Text;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        /// <summary>Raw Set-Cookie values, e.g. "sid=abc; Path=/".</summary>
        public List<string> SetCookies = new List<string>();

        public static Reply Json(object o, int status = 200) =>
            new Reply { Status = status, ContentType = "application/json; charset=utf-8", Text = JsonConvert.SerializeObject(o) };
    }

    public static class Server
    {
        static HttpListener _listener;
        static Thread _loop;
        static List<(RouteAttribute route, MethodInfo handler)> _routes;

        public static int Port { get; private set; }
        /// <summary>Print one line per request (the command-line start sets it).</summary>
        public static bool Verbose;
        public static string BaseUrl => "http://127.0.0.1:" + Port;

        /// <summary>Starts listening on 127.0.0.1 (port 0 picks a free one); returns the port.</summary>
        public static int Start(int port, string dataDir)
        {
            Stop();
            if (port == 0)
            {
                var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
                port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
            }
            Store.Dir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(Store.Dir);
            _routes = _routes ?? Discover();
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Prefixes.Add("http://localhost:" + port + "/");
            l.Start();
            _listener = l; Port = port;
            _loop = new Thread(() => Loop(l)) { IsBackground = true, Name = "stub-server" };
            _loop.Start();
            return port;
        }

        public static void Stop()
        {
            var l = _listener; _listener = null;
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch { }
        }

        static List<(RouteAttribute, MethodInfo)> Discover()
        {
            var list = new List<(RouteAttribute, MethodInfo)>();
            foreach (var t in typeof(Server).Assembly.GetTypes())
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    foreach (RouteAttribute a in m.GetCustomAttributes(typeof(RouteAttribute), false))
                        list.Add((a, m));
            return list;
        }

        static void Loop(HttpListener l)
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        internal static MethodInfo Find(string method, string path)
        {
            var exact = _routes.FirstOrDefault(r => r.route.Method == method && r.route.Path == path);
            if (exact.handler != null) return exact.handler;
            return _routes.Where(r => r.route.Method == method && r.route.Path.EndsWith("*")
                                      && path.StartsWith(r.route.Path.TrimEnd('*'), StringComparison.Ordinal))
                          .OrderByDescending(r => r.route.Path.Length).Select(r => r.handler).FirstOrDefault();
        }

        static void Handle(HttpListenerContext ctx)
        {
            var q = ctx.Request; var resp = ctx.Response;
            Reply reply;
            try
            {
                var req = ReadRequest(q);
                var h = Find(req.Method, req.Path);
                if (h == null) reply = Reply.Json(new { ok = false, error = "no route " + req.Method + " " + req.Path }, 404);
                else
                {
                    object result;
                    try { result = h.Invoke(null, new object[] { req }); }
                    catch (TargetInvocationException e) { throw e.InnerException ?? e; }
                    reply = result as Reply ?? Reply.Json(result);
                }
            }
            catch (Exception e) { reply = Reply.Json(new { ok = false, error = e.Message }, 500); }
            if (Verbose) Console.WriteLine(q.HttpMethod + " " + q.Url.PathAndQuery + " " + reply.Status);
            try
            {
                var bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(reply.Text ?? "");
                resp.StatusCode = reply.Status;
                resp.ContentType = reply.ContentType;
                foreach (var kv in reply.Headers) resp.Headers[kv.Key] = kv.Value;
                foreach (var c in reply.SetCookies) resp.Headers.Add("Set-Cookie", c);
                resp.ContentLength64 = bytes.Length;
                resp.OutputStream.Write(bytes, 0, bytes.Length);
                resp.OutputStream.Close();
            }
            catch { try { resp.Abort(); } catch { } }
        }

        static Req ReadRequest(HttpListenerRequest q)
        {
            byte[] body;
            using (var ms = new MemoryStream()) { q.InputStream.CopyTo(ms); body = ms.ToArray(); }
            var r = new Req
            {
                Method = q.HttpMethod.ToUpperInvariant(),
                Path = q.Url.AbsolutePath,
                Query = HttpUtility.ParseQueryString(q.Url.Query, Encoding.UTF8),
                Headers = q.Headers,
                BodyBytes = body,
                Body = Encoding.UTF8.GetString(body),
                Cookies = new NameValueCollection()
            };
            foreach (var part in (q.Headers["Cookie"] ?? "").Split(';'))
            {
                var i = part.IndexOf('=');
                if (i > 0) r.Cookies[part.Substring(0, i).Trim()] = part.Substring(i + 1).Trim();
            }
            var t = r.Body.TrimStart();
            if (t.StartsWith("{")) { try { r.Json = JObject.Parse(t); } catch { } }
            return r;
        }
    }

    /// <summary>JSON files under the data dir. Hold <see cref="Sync"/> around a read-modify-write.</summary>
    public static class Store
    {
        public static readonly object Sync = new object();
        public static string Dir = Path.GetFullPath("./stub-data");

        /// <summary>Full path of a data file; a name without extension gets ".json".</summary>
        public static string PathOf(string name) =>
            Path.Combine(Dir, Path.HasExtension(name) ? name : name + ".json");

        public static T Read<T>(string name)
        {
            lock (Sync)
            {
                var p = PathOf(name);
                return File.Exists(p) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(p, Encoding.UTF8)) : default(T);
            }
        }

        public static void Write(string name, object obj)
        {
            lock (Sync)
            {
                var p = PathOf(name);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p + ".tmp", JsonConvert.SerializeObject(obj, Formatting.Indented), new UTF8Encoding(false));
                if (File.Exists(p)) File.Delete(p);
                File.Move(p + ".tmp", p);
            }
        }
    }
}
