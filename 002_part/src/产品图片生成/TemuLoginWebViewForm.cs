/*
 * Hosts a WebView2 browser where the user signs in to a site, then hands that site's cookies to
 * the rest of the program as one string. Loading the form starts InitWebView, whose completion
 * event marks the view ready, enables the export button and navigates to the start page; the
 * navigate, export and clear handlers all depend on that ready flag. Export reads the profile's
 * cookies, keeps those whose domain matches either of two values, joins them into name-value pairs
 * and raises CookieCaptured. The profile lives in a cache folder, so a login persists across runs
 * until the cookies are cleared.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Localization;
namespace 产品图片生成
{
    public class TemuLoginWebViewForm : Form
    {
        /// <summary>
        /// Used only to preload a DLL from the application folder before WebView2 starts; its
        /// return value is ignored.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);
        private readonly WebView2 webView = new WebView2();
        private readonly Button btnNavigate = new Button();
        private readonly Button btnGetCookie = new Button();
        private readonly Button btnClearSite = new Button();
        private readonly Label lbl = new Label();

        /// <summary>
        /// Set to true only by a successful initialization event; every handler checks it before
        /// touching CoreWebView2, which is null until then.
        /// </summary>
        private bool webViewReady = false;

        /// <summary>
        /// Receives the joined cookie string; it is raised only when at least one matching cookie
        /// exists.
        /// </summary>
        public event Action<string> CookieCaptured;

        public void SetStatus(string text)
        {
            this.lbl.Text = text;
        }

        public TemuLoginWebViewForm()
        {
            Text = Strings.OP();
            Size = new Size(1000, 760);
            StartPosition = FormStartPosition.CenterParent;

            btnNavigate.Text = Strings.Op();
            btnNavigate.SetBounds(10, 8, 110, 28);
            btnNavigate.Click += delegate
            {
                Navigate();
            };

            btnGetCookie.Text = Strings.OQ();
            btnGetCookie.SetBounds(128, 8, 140, 28);
            // Stays disabled until WebView_InitCompleted reports success, so an export cannot run
            // against an uninitialized view.
            btnGetCookie.Enabled = false;
            btnGetCookie.Click += ExportCookieAsync;

            btnClearSite.Text = Strings.Oq();
            btnClearSite.SetBounds(276, 8, 110, 28);
            btnClearSite.Click += ClearSite;

            lbl.Text = Strings.OR();
            lbl.SetBounds(395, 12, 560, 22);
            lbl.ForeColor = Color.DimGray;

            webView.Dock = DockStyle.Fill;

            Panel checkedTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = 42
            };
            checkedTop.Controls.AddRange(new Control[] { btnNavigate, btnGetCookie, btnClearSite, lbl });

            Panel checkedBody = new Panel
            {
                Dock = DockStyle.Fill
            };
            checkedBody.Controls.Add(webView);

            // The Fill panel is added before the Top panel so that WinForms docking reserves the
            // 42-pixel bar first and the browser fills the remainder; reversing the order would
            // let the body cover the buttons.
            Controls.Add(checkedBody);
            Controls.Add(checkedTop);

            // Subscribed before Load can start initialization, so the completion event is not
            // missed.
            webView.CoreWebView2InitializationCompleted += WebView_InitCompleted;
            Load += delegate
            {
                InitWebView();
            };
        }

        private async void InitWebView()
        {
            try
            {
                // When the file exists, it is loaded ahead of WebView2; any failure is ignored and
                // initialization continues.
                string fixedCoreRuntimePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Strings.Gb());
                if (System.IO.File.Exists(fixedCoreRuntimePath))
                {
                    LoadLibrary(fixedCoreRuntimePath);
                }
            }
            catch { }
            try
            {
                string userDataFolder = WELNEREXPaths.CachePath(Strings.aeh());
                // A null browser folder selects the installed WebView2 runtime; the user data
                // folder keeps cookies and storage between runs.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                await webView.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                // Initialization failures are reported in a dialog showing the exception type,
                // message, stack trace, the available runtime version (or why it could not be
                // read), the data folder and the process bitness; the form stays open with the
                // view not ready.
                string runtimeVersion = Strings.e();
                try
                {
                    runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                }
                catch (Exception vex)
                {
                    runtimeVersion = Strings.ahS() + vex.Message;
                }

                string userDataFolder = WELNEREXPaths.CachePath(Strings.aeh());

                MessageBox.Show(
                    Strings.ahs() + ex.GetType().FullName + Strings.CA() + ex.Message +
                    Strings.ahT() + ex.StackTrace +
                    Strings.aht() + runtimeVersion +
                    Strings.ahU() + userDataFolder +
                    Strings.ahu() + (Environment.Is64BitProcess ? Strings.ahv() : Strings.ahV()) + Strings.ahW(),
                    Strings.OT(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }

        }

        private void WebView_InitCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                webViewReady = true;
                btnGetCookie.Enabled = true;
                lbl.Text = Strings.e();
                // Navigation starts here so the start page loads automatically once the view is
                // usable.
                Navigate();
            }
            else
            {
                MessageBox.Show(
                    Strings.Ot() + e.InitializationException.Message + Strings.OU(),
                    Strings.OT(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
        }

        private void Navigate()
        {
            // Before the view is ready, a click restarts initialization instead; the navigation
            // itself then happens from WebView_InitCompleted.
            if (!webViewReady)
            {
                InitWebView();
                return;
            }

            webView.CoreWebView2.Navigate(Strings.Or());
        }

        private async void ExportCookieAsync(object sender, EventArgs e)
        {
            if (!webViewReady)
            {
                return;
            }

            try
            {
                // Only cookies that apply to the URI from Strings.ahp() are fetched; each is then
                // kept when its domain contains either value, and null entries are skipped.
                System.Collections.Generic.List<CoreWebView2Cookie> cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync(Strings.ahp());
                System.Collections.Generic.List<string> filtered = cookies
                    .Where(c => c != null && (c.Domain.Contains(Strings.PK()) || c.Domain.Contains(Strings.ahP())))
                    .Select(c => c.Name + Strings.of() + c.Value)
                    .ToList();

                if (filtered.Count == 0)
                {
                    MessageBox.Show(
                        Strings.ahQ(),
                        Strings.OT(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                    return;
                }

                StringBuilder cookieBuilder = new StringBuilder();
                cookieBuilder.Append(String.Join(Strings.oG(), filtered.ToArray()));

                // Copying the event to a local first avoids a race if the last handler
                // unsubscribes between the null check and the call.
                Action<string> action = this.CookieCaptured;
                if (action != null)
                {
                    action(cookieBuilder.ToString());
                }

                // The status line shows how many cookies were exported and the current time.
                lbl.Text = Strings.ahq() + filtered.Count.ToString() + Strings.ahR() + DateTime.Now.ToString(Strings.cn()) + Strings.ao();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Strings.ahr() + ex.Message,
                    Strings.OT(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
        }

        private void ClearSite(object sender, EventArgs e)
        {
            if (!webViewReady)
            {
                return;
            }

            try
            {
                // DeleteAllCookies clears every cookie in this profile, not only the filtered
                // domains, so the saved login is removed from the cache folder as well.
                webView.CoreWebView2.CookieManager.DeleteAllCookies();
                lbl.Text = Strings.OS();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Strings.Os() + ex.Message,
                    Strings.OT(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
        }
    }
}
