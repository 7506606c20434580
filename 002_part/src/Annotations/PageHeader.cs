/*
 * A page title strip with a title line and a smaller subtitle line stacked at the top left. Both
 * label heights are measured from sample strings in their fonts when the control is built, and the
 * strip height grows to fit the subtitle but is never below 48 px. SetText replaces null arguments
 * with a fallback string, and OnPaint draws a border along the bottom edge.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Annotations
{
    internal class PageHeader : Panel
    {
        /// <summary>
        /// Handler list changed only through AddChanged and RemoveChanged.
        /// </summary>
        private EventHandler changed;
        [System.Runtime.CompilerServices.SpecialName]
        public void AddChanged(EventHandler handler)
        {
            // Combines the handler into a snapshot and publishes it with CompareExchange, retrying
            // with the newer list if another thread changed it meanwhile.
            EventHandler current = changed;
            EventHandler expected;
            do
            {
                expected = current;
                EventHandler combined = (EventHandler)(Delegate)Delegate.Combine((Delegate)expected, (Delegate)handler);
                current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref changed, combined, expected);
            }
            while ((object)current != (object)expected);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void RemoveChanged(EventHandler handler)
        {
            // Same retry loop as AddChanged; a handler that is not present leaves the list
            // unchanged.
            EventHandler current = changed;
            EventHandler expected;
            do
            {
                expected = current;
                EventHandler remaining = (EventHandler)(Delegate)Delegate.Remove((Delegate)expected, (Delegate)handler);
                current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref changed, remaining, expected);
            }
            while ((object)current != (object)expected);
        }
        private readonly Label titleLabel = new Label();
        private readonly Label subtitleLabel = new Label();
        public PageHeader()
        {
            BackColor = Theme.CardBackground;
            Height = 48;
            DoubleBuffered = true;
            titleLabel.AutoSize = false;
            titleLabel.Font = Theme.TitleFont;
            titleLabel.ForeColor = Theme.TextPrimary;
            // The height is measured once from a sample string, plus 2 px of slack, because
            // AutoSize is off; later titles do not resize the label.
            int titleHeight = TextRenderer.MeasureText(Localization.Strings.aGp(), Theme.TitleFont).Height + 2;
            titleLabel.SetBounds(18, 6, 420, titleHeight);
            subtitleLabel.AutoSize = false;
            subtitleLabel.Font = Theme.CaptionFont;
            subtitleLabel.ForeColor = Theme.TextMuted;
            int subtitleHeight = TextRenderer.MeasureText(Localization.Strings.ku(), Theme.CaptionFont).Height + 2;
            // The subtitle sits 1 px below the title. Example: if the title measures 24, its label
            // covers y 6 to 32 and the subtitle starts at 33.
            subtitleLabel.SetBounds(18, titleLabel.Bottom + 1, 520, subtitleHeight);
            // Continuing the example, a subtitle measuring 15 gives a 17 px label ending at 50, so
            // Height becomes max(48, 56) = 56.
            Height = Math.Max(48, subtitleLabel.Bottom + 6);
            Controls.Add(titleLabel);
            Controls.Add(subtitleLabel);
        }

        public void SetText(string title, string subtitle)
        {
            titleLabel.Text = title ?? Localization.Strings.e();
            subtitleLabel.Text = subtitle ?? Localization.Strings.e();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(Theme.Border))
            {
                // The line is drawn at Height - 1 so that it stays inside the client area.
                e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            }
        }
    }
}
