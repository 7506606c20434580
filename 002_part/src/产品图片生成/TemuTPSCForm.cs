using System;
using System.Drawing;
using System.Windows.Forms;
using Localization;

namespace 产品图片生成
{
    /// <summary>
    /// The marketplace window: an AI page (the AI title tool, embedded as in Form1's AI tab) and a cookie
    /// page that opens TemuLoginWebViewForm and keeps the cookie it exports as TemuHttp's Code. The cookie
    /// is kept in config under NZ() (its header name), except in shot mode, which neither shows nor
    /// stores a saved session.
    /// </summary>
    public class TemuTPSCForm : Form
    {
        /// <summary>Set by the screenshot self-test before the form is built.</summary>
        public static bool ShotMode;
        /// <summary>Set before the form is built: start on the cookie page.</summary>
        public static bool ShotCookieStart;

        public ads.User CurrentUser { get; set; }
        public WELNEREXConfig config { get; set; }

        /// <summary>Sends the kept cookie with every call.</summary>
        internal TemuHttp Http { get; } = new TemuHttp();

        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly TabPage aiPage = new TabPage(Strings.bF());
        private readonly TabPage cookiePage = new TabPage(Strings.NZ());
        private readonly Button loginButton = new Button { Text = Strings.OP() };
        private readonly TextBox cookieBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public TemuTPSCForm()
        {
            Text = Strings.Jp();
            Size = new Size(1200, 800);
            StartPosition = FormStartPosition.CenterParent;

            loginButton.SetBounds(10, 10, 160, 30);
            loginButton.Click += delegate { OpenLogin(); };
            cookieBox.SetBounds(10, 50, 760, 200);
            cookiePage.Controls.Add(loginButton);
            cookiePage.Controls.Add(cookieBox);
            try
            {
                aiPage.Controls.Add(new AiTitleForm { TopLevel = false, Dock = DockStyle.Fill, FormBorderStyle = FormBorderStyle.None, Visible = true });
            }
            catch (Exception ex) { AppGuard.Log(ex.Message, ex); }
            tabs.TabPages.Add(aiPage);
            tabs.TabPages.Add(cookiePage);
            tabs.SelectedTab = ShotCookieStart ? cookiePage : aiPage;
            Controls.Add(tabs);

            Load += delegate
            {
                if (CurrentUser != null && !string.IsNullOrEmpty(CurrentUser.zh)) Text = Strings.Jp() + " " + CurrentUser.zh;
                if (!ShotMode && config != null) KeepCookie(config.get(Strings.NZ()) ?? "", false);
            };
        }

        public void ShotShowCookie() { tabs.SelectedTab = cookiePage; }

        public void ShotShowAiPage() { tabs.SelectedTab = aiPage; }

        private void OpenLogin()
        {
            using (var login = new TemuLoginWebViewForm())
            {
                login.CookieCaptured += c => KeepCookie(c, true);
                login.ShowDialog(this);
            }
        }

        /// <summary>Keeps the cookie for TemuHttp and shows it; a captured one is also saved.</summary>
        internal void KeepCookie(string cookie, bool save)
        {
            Http.Code = cookie;
            cookieBox.Text = cookie;
            if (save && !ShotMode && config != null)
            {
                config.set(Strings.NZ(), cookie);
                config.save();
            }
        }
    }
}
