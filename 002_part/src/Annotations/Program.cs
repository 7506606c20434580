/*
 * Reads two optional flag-and-value argument pairs, builds a fixed-size window holding six tab
 * pages of identical card layout, and registers it with ShellHost. It then uses the second pair to
 * select a side-navigation entry. ShellHost.Attach must run before that lookup, because the lookup
 * asks ShellHost for its instance. Without the first pair the window runs as a normal application.
 * With it, the window is shown once, drawn to a PNG at the given path, and closed without entering
 * a message loop.
 */
using System.Windows.Forms;
using Annotations;

namespace Annotations
{
    internal static class Program
    {
        public static void Main(string[] args)
        {
            string screenshotPath = null;
            // The bound stops one short of the end so that args[index + 1] always exists, and a
            // flag given as the last argument is ignored. There is no break, so the last
            // occurrence wins: with {flag, "a.png", flag, "b.png"} the path is "b.png".
            for (int index = 0; index < args.Length - 1; index++)
            {
                if (string.Equals(args[index], Localization.Strings.age(), System.StringComparison.OrdinalIgnoreCase))
                {
                    screenshotPath = args[index + 1];
                }
            }
            Form form = new Form()
            {
                Text = Localization.Strings.agF(),
                ClientSize = new System.Drawing.Size(1366, 800),
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = Theme.Background,
                Font = System.Drawing.SystemFonts.MessageBoxFont,
            };
            TabControl tabs = new TabControl()
            {
                Name = Localization.Strings.Jn(),
                Dock = DockStyle.Fill,
            };
            tabs.TabPages.Add(CreatePage(Localization.Strings.Jo(), Localization.Strings.aGT(), Localization.Strings.agf()));
            // The same string is used for both the tab text and the heading on this page.
            tabs.TabPages.Add(CreatePage(Localization.Strings.bF(), Localization.Strings.bF(), Localization.Strings.agG()));
            tabs.TabPages.Add(CreatePage(Localization.Strings.jJ(), Localization.Strings.aGt(), Localization.Strings.agg()));
            tabs.TabPages.Add(CreatePage(Localization.Strings.Ke(), Localization.Strings.aGU(), Localization.Strings.agH()));
            tabs.TabPages.Add(CreatePage(Localization.Strings.Kl(), Localization.Strings.agh(), Localization.Strings.agI()));
            tabs.TabPages.Add(CreatePage(Localization.Strings.ku(), Localization.Strings.aGp(), Localization.Strings.agi()));
            form.Controls.Add(tabs);
            // This runs after the tabs are added and before the navigation loop below, which
            // depends on GetInstance returning the attached host.
            ShellHost.Attach(form, true);
            for (int index = 0; index < args.Length - 1; index++)
            {
                // Unlike the first loop, this one stops at the first match. Any exception from the
                // selection is swallowed, so an unknown value does not stop startup.
                if (string.Equals(args[index], Localization.Strings.NN(), System.StringComparison.OrdinalIgnoreCase) && ShellHost.GetInstance() != null)
                {
                    try
                    {
                        ShellHost.GetInstance().GetSideNav().SelectAndNotify(args[index + 1]);
                    }
                    catch
                    {
                    }
                    break;
                }
            }
            // A null path means no capture was requested, so the normal message loop runs until
            // the window closes.
            if (screenshotPath == null)
            {
                Application.Run(form);
                return;
            }
            // Showing the form and pumping pending messages once lets it lay out and paint without
            // a message loop, so the capture is not blank.
            form.Show();
            Application.DoEvents();
            try
            {
                // The bitmap uses the form's outer Width and Height, which include the window
                // frame, not the 1366 by 800 client size.
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                    // The parent directory of the full path is created first, so a relative path
                    // to a new folder still works. Any failure here or in Save is caught silently
                    // and the form is closed anyway.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(screenshotPath)));
                    bitmap.Save(screenshotPath, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch
            {
            }
            form.Close();
        }

        /// <summary>
        /// Builds one tab page around a card that fills it. Three auto-sized labels sit at fixed
        /// offsets of 26, 62 and 96 pixels from the top. The third label shows the same hint text
        /// on every page.
        /// </summary>
        private static TabPage CreatePage(string tabText, string heading, string description)
        {
            TabPage page = new TabPage(tabText)
            {
                BackColor = Theme.Background,
                Padding = new Padding(16),
            };
            CardPanel card = new CardPanel()
            {
                Dock = DockStyle.Fill,
            };
            System.Windows.Forms.Label headingLabel = new System.Windows.Forms.Label()
            {
                Text = heading,
                Font = new System.Drawing.Font(Theme.TitleFont.FontFamily, 14f, System.Drawing.FontStyle.Bold),
                ForeColor = Theme.TextPrimary,
                AutoSize = true,
                Location = new System.Drawing.Point(24, 26),
            };
            System.Windows.Forms.Label descriptionLabel = new System.Windows.Forms.Label()
            {
                Text = description,
                Font = Theme.BodyFont,
                ForeColor = Theme.TextSecondary,
                AutoSize = true,
                Location = new System.Drawing.Point(26, 62),
            };
            System.Windows.Forms.Label hintLabel = new System.Windows.Forms.Label()
            {
                Text = Localization.Strings.agJ(),
                Font = Theme.CaptionFont,
                ForeColor = Theme.TextMuted,
                AutoSize = true,
                Location = new System.Drawing.Point(26, 96),
            };
            card.Controls.Add(headingLabel);
            card.Controls.Add(descriptionLabel);
            card.Controls.Add(hintLabel);
            page.Controls.Add(card);
            return page;
        }
    }
}
