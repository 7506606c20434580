// stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the browser control): shows the fetched page's address, status and text
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2() { BackColor = Color.White; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        /// <summary>Creates the core on the given profile (a default one when null) and raises the event.</summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            try
            {
                var env = environment ?? await CoreWebView2Environment.CreateAsync();
                var core = new CoreWebView2(env);
                core.PageChanged += () => { try { if (IsHandleCreated) BeginInvoke((Action)Invalidate); } catch (InvalidOperationException) { } };
                CoreWebView2 = core;
            }
            catch (Exception ex)
            {
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(ex));
                throw;
            }
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            // Shows the address and the page text with everything between angle brackets blanked
            // out. The WebView2 control, by contrast, renders the page in a browser engine.
            string text = CoreWebView2.Source + "\n" + Regex.Replace(CoreWebView2.PageText, "<[^>]*>", " ");
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
