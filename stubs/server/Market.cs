// stand-in for the marketplace's login page: the login window (TemuLoginWebViewForm, Strings.Or()) loads it and it sets the site's cookies
using System;

namespace StubServer
{
    public static class Market
    {
        /// <summary>Sets a session cookie and a one-year device cookie (kept when the visitor sends them back).</summary>
        [Route("GET", "/Or")]
        public static object LoginPage(Req r)
        {
            var reply = new Reply { ContentType = "text/html; charset=utf-8", Text = "<html><head><title>login</title></head><body>login page</body></html>" };
            reply.SetCookies.Add("sid=" + (r.Cookies["sid"] ?? Guid.NewGuid().ToString("N")) + "; Path=/; HttpOnly");
            reply.SetCookies.Add("did=" + (r.Cookies["did"] ?? Guid.NewGuid().ToString("N")) + "; Path=/; Max-Age=31536000");
            return reply;
        }
    }
}
