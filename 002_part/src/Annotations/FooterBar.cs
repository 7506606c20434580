/*
 * A 26 px status strip with a text label on the left, a second label on the right and an optional
 * action link at the far right. SetText and every resize call LayoutLabels, which places the right
 * label just left of the link when the link is visible and against the right edge otherwise.
 * Clicking the link raises the custom linkClicked handler list with the bar as sender. A border
 * line across the top separates the strip from the content above it.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Annotations
{
    internal class FooterBar : Panel
    {
        /// <summary>
        /// Handler list for link clicks, changed only through AddLinkClicked and RemoveLinkClicked.
        /// </summary>
        private EventHandler linkClicked;
        [System.Runtime.CompilerServices.SpecialName]
        public void AddLinkClicked(EventHandler handler)
        {
            // The handler is combined into a snapshot and published with CompareExchange; if
            // another thread replaced the list in between, the loop retries from the newer list so
            // neither change is lost.
            EventHandler current = linkClicked;
            EventHandler expected;
            do
            {
                expected = current;
                EventHandler combined = (EventHandler)(Delegate)Delegate.Combine((Delegate)expected, (Delegate)handler);
                current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref linkClicked, combined, expected);
            }
            while ((object)current != (object)expected);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void RemoveLinkClicked(EventHandler handler)
        {
            // Same retry loop as AddLinkClicked; removing a handler that is not in the list leaves
            // the list unchanged.
            EventHandler current = linkClicked;
            EventHandler expected;
            do
            {
                expected = current;
                EventHandler remaining = (EventHandler)(Delegate)Delegate.Remove((Delegate)expected, (Delegate)handler);
                current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref linkClicked, remaining, expected);
            }
            while ((object)current != (object)expected);
        }
        private readonly Label leftLabel = new Label();
        private readonly Label rightLabel = new Label();
        private readonly LinkLabel actionLink = new LinkLabel();
        public FooterBar()
        {
            BackColor = Theme.CardBackground;
            Height = 26;
            DoubleBuffered = true;
            leftLabel.AutoSize = true;
            leftLabel.Font = Theme.CaptionFont;
            leftLabel.ForeColor = Theme.TextSecondary;
            rightLabel.AutoSize = true;
            rightLabel.Font = Theme.CaptionFont;
            rightLabel.ForeColor = Theme.TextMuted;
            actionLink.AutoSize = true;
            actionLink.Font = Theme.CaptionFont;
            actionLink.LinkColor = Theme.TextSecondary;
            actionLink.ActiveLinkColor = Theme.Highlight;
            actionLink.LinkBehavior = LinkBehavior.HoverUnderline;
            actionLink.Text = Localization.Strings.aGQ();
            actionLink.Visible = false;
            // The link's Click event is used, not LinkClicked, and it is forwarded through
            // OnLinkClick.
            actionLink.Click += OnLinkClick;
            Controls.Add(leftLabel);
            Controls.Add(rightLabel);
            Controls.Add(actionLink);
            Resize += OnBarResize;
        }

        private void LayoutLabels()
        {
            leftLabel.Location = new Point(18, 5);
            // Example: with Width 600 and a link 60 px wide, the link sits at x 522, leaving an 18
            // px right margin.
            actionLink.Location = new Point(Width - 18 - actionLink.Width, 5);
            // When the link is hidden, the right label is anchored to Width - 18 so that no gap is
            // left for the link.
            int right = actionLink.Visible ? actionLink.Left : Width - 18;
            // Continuing the example, a right label 100 px wide goes to 522 - 14 - 100 = 408, or
            // to 582 - 14 - 100 = 468 when the link is hidden.
            rightLabel.Location = new Point(right - 14 - rightLabel.Width, 5);
        }

        public void SetText(string left, string right)
        {
            // A null argument is replaced by a fallback string so that the label never gets null
            // text.
            leftLabel.Text = left ?? Localization.Strings.e();
            rightLabel.Text = right ?? Localization.Strings.e();
            // Layout must run after the text is set, because the AutoSize labels change width with
            // their new text and the right label is positioned from its width.
            LayoutLabels();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(Theme.Border))
            {
                e.Graphics.DrawLine(pen, 0, 0, Width, 0);
            }
        }
        private void OnLinkClick(object sender, EventArgs e)
        {
            // The list is copied to a local first, so a handler removed on another thread cannot
            // turn the checked value into null before it is invoked.
            EventHandler eventHandler = linkClicked;
            if (eventHandler != null)
            {
                eventHandler.Invoke(this, EventArgs.Empty);
            }
        }
        private void OnBarResize(object sender, EventArgs e)
        {
            LayoutLabels();
        }
    }
}
