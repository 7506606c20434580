/*
 * Exercises WELNEREXLogin, ApiSession, WELNEREXServerConfig and LogForm against StubServer running
 * in this process. The constructor starts the server on a free port with a per-test data folder
 * and routes WELNEREXLogin.Transport through ApiSession.Send to it; Dispose stops it and clears
 * BaseUrl. These are static settings, so the class shares the "login" collection with MarketTests,
 * and xUnit never runs tests of one collection at the same time. LogForm's private members are
 * reached by reflection through Field and Call.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using 产品图片生成;

namespace Tests
{
    /// <summary>Sign-in through the client's own WELNEREXLogin and ApiSession against the in-process stand-in.</summary>
    [Collection("login")]
    public class LoginTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance; it is the stub's store and the config root.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), "login-tests-" + Guid.NewGuid().ToString("N"));

        public LoginTests()
        {
            // Port 0 asks for any free port; Start returns the one it bound.
            int port = StubServer.Server.Start(0, data);
            ApiSession.BaseUrl = "http://127.0.0.1:" + port;
            // Transport is reassigned for every test, so a test that swaps it cannot affect the
            // next one.
            WELNEREXLogin.Transport = ApiSession.Send;
        }

        public void Dispose()
        {
            StubServer.Server.Stop();
            ApiSession.BaseUrl = "";
            try { Directory.Delete(data, true); } catch { }
        }

        [Fact]
        public void Register_then_login_answers_unpaid()
        {
            var reg = WELNEREXLogin.Register("alice", "pw1");
            Assert.True(reg.Ok, reg.Error);
            var r = WELNEREXLogin.Login("alice", "pw1");
            Assert.True(r.Ok, r.Error);
            Assert.Equal(reg.Uid, r.Uid);
            Assert.True(r.Uid > 0);
            Assert.Equal("alice", r.UserName);
            // A fresh account has no paid state: every paid field is zero or empty.
            Assert.Equal(0, r.IsVip);
            Assert.Equal("", r.VipExpireTime);
            Assert.Equal(0, r.ExpireTime);
            Assert.Equal(0d, r.Points);
        }

        [Fact]
        public void Wrong_password_and_unknown_user_fail()
        {
            Assert.True(WELNEREXLogin.Register("bob", "right").Ok);
            var bad = WELNEREXLogin.Login("bob", "wrong");
            Assert.False(bad.Ok);
            Assert.False(string.IsNullOrEmpty(bad.Error));
            Assert.False(WELNEREXLogin.Login("nobody", "x").Ok);
            // Registering an existing name fails even with a different password.
            Assert.False(WELNEREXLogin.Register("bob", "other").Ok);
        }

        [Fact]
        public void Only_the_tests_own_call_makes_an_account_paid()
        {
            Assert.True(WELNEREXLogin.Register("carol", "pw").Ok);
            // Only the stub's SetPaid makes an account paid here: 30 days and 120 points.
            StubServer.Accounts.SetPaid("carol", DateTime.Now.AddDays(30), 120);
            var r = WELNEREXLogin.Login("carol", "pw");
            Assert.True(r.Ok, r.Error);
            Assert.Equal(1, r.IsVip);
            // VipExpireTime is a parseable date string and ExpireTime is Unix seconds; both must
            // lie in the future.
            Assert.True(DateTime.Parse(r.VipExpireTime) > DateTime.Now);
            Assert.True(DateTimeOffset.FromUnixTimeSeconds(r.ExpireTime) > DateTimeOffset.Now);
            Assert.Equal(120d, r.Points);
        }

        [Fact]
        public void No_reply_is_reported_as_failure()
        {
            // Port 1 on loopback gives no reply; Login must report an error rather than throw.
            ApiSession.BaseUrl = "http://127.0.0.1:1";
            var r = WELNEREXLogin.Login("alice", "pw1");
            Assert.False(r.Ok);
            Assert.False(string.IsNullOrEmpty(r.Error));
        }

        [Theory]
        [InlineData("{\"success\":true,\"result\":{\"Uid\":7,\"UserName\":\"u\",\"points\":2.5}}", true, 7)]
        [InlineData("{\"ok\":false,\"error_code\":3}", false, 0)]
        [InlineData("{\"ok\":true,\"data\":5}", false, 0)]
        [InlineData("not json", false, 0)]
        [InlineData("", false, 0)]
        public void Envelope_parsing(string body, bool ok, int uid)
        {
            // Accepted only with a success flag and a result object holding Uid; an ok flag with
            // non-object data has no uid, and every failure carries an error.
            var r = WELNEREXLogin.ParseEnvelope(body);
            Assert.Equal(ok, r.Ok);
            Assert.Equal(uid, r.Uid);
            if (!ok) Assert.False(string.IsNullOrEmpty(r.Error));
        }

        [Fact]
        public void Login_success_without_uid_is_a_failure()
        {
            // A canned success reply without Uid: Login requires Uid, Register does not.
            WELNEREXLogin.Transport = (m, p, b) => "{\"ok\":true,\"data\":{\"UserName\":\"u\"}}";
            Assert.False(WELNEREXLogin.Login("u", "p").Ok);
            Assert.True(WELNEREXLogin.Register("u", "p").Ok);
        }

        [Theory]
        [InlineData("http://10.0.0.5:8080")]
        [InlineData("")]
        [InlineData(null)]
        [InlineData("HTTP://127.0.0.1:18081/")]
        public void Server_base_is_normalised_to_the_one_allowed_base(string url)
        {
            // Null, empty, a foreign host and an upper-case scheme with a trailing slash all yield
            // Strings.Rh().
            Assert.Equal(Localization.Strings.Rh(), WELNEREXServerConfig.NormalizeBase(url));
        }

        [Fact]
        public void Server_config_with_foreign_base_is_rewritten_sealed()
        {
            var cfg = new WELNEREXServerConfig { base_url = "http://203.0.113.9/", UserId = 5 };
            // The config file's location under data; its folder must exist before it is written.
            string p = WELNEREXServerConfig.PathOf(data);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, Newtonsoft.Json.JsonConvert.SerializeObject(cfg));
            // Loading replaces the foreign base, keeps UserId 5 and leaves the file sealed.
            var c = WELNEREXServerConfig.Load(data);
            Assert.Equal(Localization.Strings.Rh(), c.base_url);
            Assert.Equal(5, c.UserId);
            Assert.True(WELNEREXSealed.FileIsSealed(p));
            // Configure copies the base and uid into ApiSession's static state.
            ApiSession.Configure(c);
            Assert.Equal(Localization.Strings.Rh(), ApiSession.BaseUrl);
            Assert.Equal(5, ApiSession.Uid);
        }

        [Fact]
        public void Remembered_credentials_come_back_and_silent_logins_get_the_plain_password()
        {
            // User settings persist beyond the test, so the old values are restored and saved in
            // finally.
            var s = 产品图片生成.Properties.Settings.Default;
            string oldU = s.RememberedUsername, oldP = s.RememberedPassword;
            try
            {
                using (var f = new LogForm())
                {
                    Field<TextBox>(f, "txtyhm").Text = "dave";
                    Field<TextBox>(f, "txtmm").Text = "secret";
                    Field<CheckBox>(f, "cbjzmm").Checked = true;
                    Call(f, "SaveRememberedCredentials");
                }
                // The stored password is not the plain text, but UnprotectPassword recovers it.
                Assert.NotEqual("secret", s.RememberedPassword);
                Assert.Equal("secret", LogForm.UnprotectPassword(s.RememberedPassword));
                using (var f = new LogForm())
                {
                    // A new form refills both boxes and the checkbox from the saved settings.
                    Call(f, "LoadRememberedCredentials");
                    Assert.Equal("dave", Field<TextBox>(f, "txtyhm").Text);
                    Assert.Equal("secret", Field<TextBox>(f, "txtmm").Text);
                    Assert.True(Field<CheckBox>(f, "cbjzmm").Checked);
                }
            }
            finally { s.RememberedUsername = oldU; s.RememberedPassword = oldP; s.Save(); }
        }

        /// <summary>
        /// Only non-public instance fields are searched.
        /// </summary>
        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        static void Call(object o, string name) =>
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, null);
    }
}
