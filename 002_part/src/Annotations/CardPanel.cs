/*
 * Paints a rounded card: the whole client area is filled with the page background, then a rounded
 * rectangle of radius 10 is filled and outlined on top, and 14 px of padding keeps child controls
 * inside it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Annotations
{
    internal class CardPanel : Panel
    {
        public CardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Background;
            Padding = new Padding(14);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush brush = new SolidBrush(Theme.Background))
            {
                g.FillRectangle(brush, ClientRectangle);
            }
            // Width - 1 and Height - 1 keep the 1 px right and bottom border strokes inside the
            // client area.
            Rectangle card = new Rectangle(0, 0, Width - 1, Height - 1);
            Theme.FillRoundedRect(g, card, 10, Theme.Surface);
            Theme.DrawRoundedRect(g, card, 10, Theme.Border, 1f);
            base.OnPaint(e);
        }
    }
}
