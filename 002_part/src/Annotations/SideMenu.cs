/*
 * A scrollable dark side panel with header labels at the top, then a vertical list of section
 * captions and NavButtons. AddSection and AddItem append to an ordered entries list that mixes
 * caption strings and buttons; LayoutItems walks that list to stack them from y 76. Clicking a
 * button, or calling SelectAndNotify, highlights the button whose title equals the key and raises
 * navigated with that key. Callers add their entries first and then call LayoutItems, because
 * AddItem and AddSection do not position anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Annotations
{
    internal class SideMenu : Panel
    {
        /// <summary>
        /// Navigation handler list, invoked with the chosen item key as the event argument.
        /// </summary>
        private EventHandler<string> navigated;
        [System.Runtime.CompilerServices.SpecialName]
        public void AddNavigated(EventHandler<string> handler)
        {
            // Combines the handler into a snapshot and publishes it with CompareExchange, retrying
            // if another thread changed the list meanwhile.
            EventHandler<string> current = navigated;
            EventHandler<string> expected;
            do
            {
                expected = current;
                EventHandler<string> combined = (EventHandler<string>)(Delegate)Delegate.Combine((Delegate)expected, (Delegate)handler);
                current = System.Threading.Interlocked.CompareExchange<EventHandler<string>>(ref navigated, combined, expected);
            }
            while ((object)current != (object)expected);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void RemoveNavigated(EventHandler<string> handler)
        {
            // Same retry loop as AddNavigated; removing a handler that is not present leaves the
            // list unchanged.
            EventHandler<string> current = navigated;
            EventHandler<string> expected;
            do
            {
                expected = current;
                EventHandler<string> remaining = (EventHandler<string>)(Delegate)Delegate.Remove((Delegate)expected, (Delegate)handler);
                current = System.Threading.Interlocked.CompareExchange<EventHandler<string>>(ref navigated, remaining, expected);
            }
            while ((object)current != (object)expected);
        }
        private readonly Label titleLabel = new Label();
        private readonly Label versionLabel = new Label();
        private readonly Label codeLabel = new Label();
        private readonly Label subtitleLabel = new Label();
        private readonly Label footerLabel = new Label();
        /// <summary>
        /// Holds strings for section captions and NavButtons for items, in insertion order;
        /// LayoutItems tells them apart by type.
        /// </summary>
        private readonly List<object> entries = new List<object>();
        /// <summary>
        /// Caption labels keyed by their exact text with ordinal comparison, so each distinct
        /// caption has one Label.
        /// </summary>
        private readonly Dictionary<string, Label> sectionLabels = new Dictionary<string, Label>(StringComparer.Ordinal);
        private readonly List<NavButton> buttons = new List<NavButton>();
        public SideMenu()
        {
            BackColor = Theme.NavBackground;
            Width = 200;
            DoubleBuffered = true;
            AutoScroll = true;
            titleLabel.Text = Localization.Strings.aGO();
            // A new 12 pt bold font is built in the title font's family, so the heading is larger
            // than the shared title font.
            titleLabel.Font = new Font(Theme.TitleFont.FontFamily, 12f, FontStyle.Bold);
            titleLabel.ForeColor = Color.White;
            titleLabel.AutoSize = false;
            titleLabel.SetBounds(18, 16, 170, 24);
            versionLabel.Text = Localization.Strings.Fc();
            versionLabel.Font = Theme.CaptionFont;
            versionLabel.ForeColor = Theme.MutedText;
            versionLabel.AutoSize = false;
            versionLabel.SetBounds(18, 40, 170, 18);
            codeLabel.Text = Localization.Strings.aGo();
            codeLabel.Font = Theme.CaptionFont;
            codeLabel.ForeColor = Theme.SubtleText;
            codeLabel.AutoSize = false;
            codeLabel.SetBounds(18, 74, 170, 18);
            subtitleLabel.Text = Localization.Strings.aGP();
            subtitleLabel.Font = Theme.CaptionFont;
            subtitleLabel.ForeColor = Theme.SubtleText;
            subtitleLabel.AutoSize = false;
            footerLabel.Text = Localization.Strings.e();
            footerLabel.Font = Theme.CaptionFont;
            footerLabel.ForeColor = Theme.MutedText;
            footerLabel.AutoSize = false;
            // Docking keeps the footer pinned to the bottom independently of LayoutItems.
            footerLabel.Dock = DockStyle.Bottom;
            footerLabel.Height = 30;
            footerLabel.TextAlign = ContentAlignment.MiddleLeft;
            footerLabel.Padding = new Padding(18, 0, 0, 6);
            Controls.Add(titleLabel);
            Controls.Add(versionLabel);
            Controls.Add(codeLabel);
            this.Controls.Add(this.subtitleLabel);
            this.Controls.Add(this.footerLabel);
        }

        public NavButton AddItem(string text, string key, IconKind icon, bool compact)
        {
            NavButton item = new NavButton()
            {
                Text = text
            };
            // The key goes into the button's title and is later matched by SelectItem; the
            // displayed Text is separate.
            item.SetTitle(key);
            item.SetIcon(icon);
            item.SetCompact(compact);
            NavButton button = item;
            button.Height = compact ? 28 : 36;
            // This initial width leaves room for a vertical scrollbar, with a 140 px minimum, but
            // LayoutItems later sets the width to the panel's full Width.
            button.Width = Math.Max(140, this.Width - SystemInformation.VerticalScrollBarWidth - 2);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // The click path selects first and then notifies, so handlers already see the new
            // highlight.
            button.Click += delegate
            {
                this.SelectItem(key);
                EventHandler<string> eventHandler = this.navigated;
                if (eventHandler != null)
                {
                    eventHandler(this, key);
                }
            };
            Controls.Add(button);
            // Bringing the button to the front keeps it above the header labels where they
            // overlap.
            button.BringToFront();
            buttons.Add(button);
            entries.Add(button);
            return button;
        }

        public void AddSection(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            Label label;
            // A repeated caption text reuses its existing label, but the text is still appended to
            // entries again, so LayoutItems reserves space at each occurrence and leaves the label
            // at the last one.
            if (!sectionLabels.TryGetValue(text, out label))
            {
                label = new Label()
                {
                    Text = text,
                    Font = Theme.CaptionFont,
                    ForeColor = Theme.SubtleText,
                    AutoSize = false,
                    BackColor = Theme.NavBackground
                };
                Controls.Add(label);
                label.BringToFront();
                sectionLabels[text] = label;
            }
            entries.Add(text);
        }

        public void SelectItem(string key)
        {
            foreach (NavButton button in buttons)
            {
                // Each button is set to selected or not, so at most the buttons whose title
                // matches are highlighted; a key that matches no button clears every highlight.
                button.SetSelected(string.Equals(button.GetTitle(), key, StringComparison.Ordinal));
            }
        }

        public void SelectAndNotify(string key)
        {
            // Does the same as a button click, for selection from code.
            SelectItem(key);
            EventHandler<string> handler = navigated;
            if (handler != null)
            {
                handler.Invoke(this, key);
            }
        }

        public void LayoutItems()
        {
            // Entries start at y 76, below the title and version labels. Example: a caption gets y
            // 82 and moves top to 104, then a 36 px button covers 104 to 140 and the next entry
            // starts at 142.
            int top = 76;
            foreach (object entry in entries)
            {
                string section = entry as string;
                if (section != null)
                {
                    Label label;
                    if (sectionLabels.TryGetValue(section, out label))
                    {
                        // Each caption takes 28 px in all: a 6 px gap above, then an 18 px label
                        // plus 4 px below.
                        top += 6;
                        label.SetBounds(18, top, Width - 36, 18);
                        label.Visible = true;
                        top += 22;
                    }
                }
                else
                {
                    NavButton button = entry as NavButton;
                    if (button != null)
                    {
                        // Buttons span the full panel width and are separated by 2 px.
                        button.SetBounds(0, top, Width, button.Height);
                        top += button.Height + 2;
                    }
                }
            }
            // After layout the code label at y 74 would lie under entries starting at 76, and both
            // it and the subtitle label are hidden here.
            codeLabel.Visible = false;
            this.subtitleLabel.Visible = false;
        }
    }
}
