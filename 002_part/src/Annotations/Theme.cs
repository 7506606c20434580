/*
 * Central palette, spacing constants and fonts for the shell controls, plus helpers for rounded
 * rectangles and text. All fonts use one family chosen at type initialisation: the first of two
 * preferred names that the system actually resolves, otherwise the message-box font's family. The
 * drawing helpers switch on antialiasing, restore the caller's smoothing mode afterwards and
 * dispose the paths, brushes and pens they create.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Annotations;

namespace Annotations
{
    internal static class Theme
    {
        public const int CornerRadius = 10;
        public const int SmallSpacing = 6;
        public const int DefaultWidth = 200;

        /// <summary>
        /// GDI+ substitutes another family when a name is not installed, so comparing Font.Name
        /// with the requested name shows whether the font exists. Constructor errors fall through
        /// to the next choice.
        /// </summary>
        private static string ResolveFontName()
        {
            try
            {
                using (System.Drawing.Font preferred = new System.Drawing.Font(Localization.Strings.h(), 9f))
                {
                    if (string.Equals(preferred.Name, Localization.Strings.h(), System.StringComparison.OrdinalIgnoreCase))
                    {
                        return Localization.Strings.h();
                    }
                }
            }
            catch
            {
            }
            try
            {
                using (System.Drawing.Font alternative = new System.Drawing.Font(Localization.Strings.agj(), 9f))
                {
                    if (string.Equals(alternative.Name, Localization.Strings.agj(), System.StringComparison.OrdinalIgnoreCase))
                    {
                        return Localization.Strings.agj();
                    }
                }
            }
            catch
            {
            }
            return SystemFonts.MessageBoxFont.FontFamily.Name;
        }

        public static readonly Color NavBackground = Color.FromArgb(22, 30, 46);
        public static readonly Color NavHover = Color.FromArgb(31, 41, 61);
        /// <summary>
        /// Accent and Highlight use the same RGB value.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(37, 99, 235);
        public static readonly Color NavText = Color.FromArgb(199, 210, 224);
        public static readonly Color MutedText = Color.FromArgb(123, 135, 153);
        public static readonly Color SubtleText = Color.FromArgb(100, 116, 139);
        public static readonly Color SurfaceDark = Color.FromArgb(36, 46, 64);
        public static readonly Color Background = Color.FromArgb(244, 246, 250);
        public static readonly Color Surface = Color.White;
        public static readonly Color Border = Color.FromArgb(227, 232, 240);
        public static readonly Color CardBackground = Color.White;
        public static readonly Color TextPrimary = Color.FromArgb(31, 41, 55);
        public static readonly Color TextSecondary = Color.FromArgb(107, 114, 128);
        public static readonly Color TextMuted = Color.FromArgb(156, 163, 175);
        public static readonly Color Highlight = Color.FromArgb(37, 99, 235);
        public static readonly Color Success = Color.FromArgb(22, 163, 74);
        public static readonly Color Warning = Color.FromArgb(217, 119, 6);
        public static readonly Color Danger = Color.FromArgb(220, 38, 38);

        /// <summary>
        /// Static initialisers run in textual order, so fontName is set before the font fields
        /// below use it; it must stay above them.
        /// </summary>
        private static readonly string fontName = ResolveFontName();
        /// <summary>
        /// These are shared static instances used for the whole process, so callers must not
        /// dispose them.
        /// </summary>
        public static readonly System.Drawing.Font BodyFont = new System.Drawing.Font(fontName, 9f);
        public static readonly System.Drawing.Font CaptionFont = new System.Drawing.Font(fontName, 8.25f);
        public static readonly System.Drawing.Font TitleFont = new System.Drawing.Font(fontName, 10.5f, System.Drawing.FontStyle.Bold);
        public static readonly System.Drawing.Font LabelFont = new System.Drawing.Font(fontName, 9.5f);

        /// <summary>
        /// The caller owns and disposes the returned path. A non-positive radius, or bounds of 1
        /// pixel or less in either direction, produce a plain rectangle.
        /// </summary>
        public static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            if (radius <= 0 || bounds.Width <= 1 || bounds.Height <= 1)
            {
                path.AddRectangle(bounds);
                return path;
            }
            // The diameter is capped at the shorter side. For example, radius 10 on 100x12 bounds
            // gives Min(20, 12) = 12, so the short ends become half-circles.
            int diameter = System.Math.Min(radius * 2, System.Math.Min(bounds.Width, bounds.Height));
            // The arcs run clockwise from the top-left corner; each connects to the previous one
            // with a straight edge, and CloseFigure adds the left edge.
            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        public static void FillRoundedRect(Graphics graphics, Rectangle bounds, int radius, Color color)
        {
            System.Drawing.Drawing2D.SmoothingMode previous = graphics.SmoothingMode;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (GraphicsPath path = CreateRoundedPath(bounds, radius))
            {
                using (SolidBrush brush = new SolidBrush(color))
                {
                    graphics.FillPath(brush, path);
                }
            }
            graphics.SmoothingMode = previous;
        }

        /// <summary>
        /// The pen is centred on the path, so half of its width falls outside bounds.
        /// </summary>
        public static void DrawRoundedRect(Graphics graphics, Rectangle bounds, int radius, Color color, float width)
        {
            System.Drawing.Drawing2D.SmoothingMode previous = graphics.SmoothingMode;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (GraphicsPath path = CreateRoundedPath(bounds, radius))
            {
                using (Pen pen = new Pen(color, width))
                {
                    graphics.DrawPath(pen, path);
                }
            }
            graphics.SmoothingMode = previous;
        }

        /// <summary>
        /// NoPrefix keeps '&amp;' as a literal character instead of a mnemonic marker. Null text is
        /// replaced by the e value.
        /// </summary>
        public static void DrawLabel(Graphics graphics, string text, System.Drawing.Font font, Color color, Rectangle bounds, TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter)
        {
            TextRenderer.DrawText(graphics, text ?? Localization.Strings.e(), font, bounds, color, flags);
        }

        /// <summary>
        /// Returns only the width, measured by TextRenderer with default format flags. Null text is
        /// replaced by the e value.
        /// </summary>
        public static int MeasureLabelWidth(string text, System.Drawing.Font font)
        {
            return TextRenderer.MeasureText(text ?? Localization.Strings.e(), font).Width;
        }
    }
}
