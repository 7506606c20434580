/*
 * A custom-painted navigation entry with an optional icon, a text label and states for hover,
 * selection and compact mode. Mouse enter and leave set the hover flag and repaint; SetSelected
 * and SetCompact repaint as well. OnPaint draws a rounded highlight pill, colored with the accent
 * when selected and with the hover color when hovered, then the glyph and the Text, which is
 * ellipsized. The title field is separate from the displayed Text: a container can use it as a
 * lookup key.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Annotations
{
    internal class NavButton : Control
    {
        private bool hovered;
        private bool selected;
        private bool compact;
        private IconKind icon;
        private string title;
        [System.Runtime.CompilerServices.SpecialName]
        public IconKind GetIcon()
        {
            return icon;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetIcon(IconKind value)
        {
            // No repaint happens here, so an icon change becomes visible only with the next paint.
            icon = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetTitle()
        {
            return title;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetTitle(string value)
        {
            title = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool GetCompact()
        {
            return compact;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetCompact(bool value)
        {
            compact = value;
            Invalidate();
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool GetSelected()
        {
            return selected;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetSelected(bool value)
        {
            // Repaints only on a real change, so setting the same selection on every button in a
            // list costs nothing for the unchanged ones.
            if (selected != value)
            {
                selected = value;
                Invalidate();
            }
        }
        public NavButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 38;
            Cursor = Cursors.Hand;
            BackColor = Theme.NavBackground;
            Font = Theme.LabelFont;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hovered = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush brush = new SolidBrush(Theme.NavBackground))
            {
                g.FillRectangle(brush, ClientRectangle);
            }
            // Compact mode indents the pill 26 px on the left with the same 10 px right margin.
            // Example: Width 200 and Height 38 give a normal pill of 10, 3, 180, 32.
            Rectangle pill = new Rectangle(compact ? 26 : 10, 3, Width - (compact ? 36 : 20), Height - 6);
            if (selected)
            {
                Theme.FillRoundedRect(g, pill, 6, Theme.Accent);
            }
            else if (hovered)
            {
                Theme.FillRoundedRect(g, pill, 6, Theme.NavHover);
            }
            // Selected and hovered states both use white text over their filled pill; the plain
            // state uses the navigation text color on the bare background.
            Color foreground = selected ? Color.White : hovered ? Color.White : Theme.NavText;
            int iconLeft = pill.X + 12;
            if (this.GetIcon() != IconKind.None)
            {
                // The 16 px glyph is centered vertically: for the 32 px pill in the example, (32 -
                // 16) / 2 = 8, so y = 3 + 8 = 11.
                GlyphPainter.DrawGlyph(g, this.GetIcon(), new Rectangle(iconLeft, pill.Y + (pill.Height - 16) / 2, 16, 16), foreground);
            }
            // With an icon, the text starts 10 px after it: 22 + 16 + 10 = 48 in the example, and
            // its width is 190 - 48 - 8 = 134.
            int textLeft = this.GetIcon() == IconKind.None ? pill.X + 12 : iconLeft + 16 + 10;
            Theme.DrawLabel(g, Text, Font, foreground, new Rectangle(textLeft, pill.Y, pill.Right - textLeft - 8, pill.Height), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }
}
