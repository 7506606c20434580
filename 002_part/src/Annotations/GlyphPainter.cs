/*
 * Draws small line icons with GDI+ into a given rectangle in a single color. DrawGlyph turns on
 * anti-aliasing, builds one 1.6 px pen and one brush in the requested color, draws the shape
 * chosen by the IconKind from offsets relative to the bounds, then restores the caller's smoothing
 * mode. IconKind.None returns at once, and a kind with no case draws nothing. Most shapes scale
 * with the bounds, but the settings glyph uses fixed pixel sizes around the center, so it is made
 * for bounds of about 16 × 16.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Annotations
{
    internal static class GlyphPainter
    {
        public static void DrawGlyph(Graphics g, IconKind kind, Rectangle bounds, Color color)
        {
            if (kind == IconKind.None)
            {
                return;
            }
            // The caller's smoothing mode is saved so that the Graphics comes back unchanged after
            // drawing.
            SmoothingMode oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(color, 1.6f))
            {
                using (SolidBrush brush = new SolidBrush(color))
                {
                    int left = bounds.X;
                    int top = bounds.Y;
                    int width = bounds.Width;
                    int height = bounds.Height;
                    switch (kind)
                    {
                        case IconKind.Video:
                            {
                                // The frame is inset 1 px at the sides and 2 px at the top and
                                // bottom, so it reads as a screen wider than it is tall.
                                g.DrawRectangle(pen, left + 1, top + 2, width - 2, height - 4);
                                // A right-pointing play triangle centered in the frame, 8 px tall
                                // and 7 px wide.
                                g.FillPolygon(brush, new Point[]{
                                new Point(left + width / 2 - 3, top + height / 2 - 4),
                                new Point(left + width / 2 - 3, top + height / 2 + 4),
                                new Point(left + width / 2 + 4, top + height / 2)
                            });
                                break;
                            }
                        case IconKind.Search:
                            {
                                // The lens circle takes the top-left area (size minus 6), leaving
                                // the bottom-right corner free for the handle drawn next.
                                g.DrawEllipse(pen, left + 1, top + 1, width - 6, height - 6);
                                g.DrawLine(pen, left + width - 6, top + height - 6, left + width - 1, top + height - 1);
                                break;
                            }
                        case IconKind.List:
                            {
                                g.DrawLine(pen, left + 1, top + 3, left + width - 1, top + 3);
                                g.DrawLine(pen, left + 1, top + height / 2, left + width - 1, top + height / 2);
                                g.DrawLine(pen, left + 1, top + height - 3, left + width - 1, top + height - 3);
                                break;
                            }
                        case IconKind.Download:
                            {
                                // The vertical shaft stops 7 px above the bottom, where the
                                // arrowhead begins.
                                g.DrawLine(pen, left + width / 2, top + 1, left + width / 2, top + height - 7);
                                // An arrowhead 8 px wide whose tip points down toward the
                                // baseline; the baseline is drawn 1 px above the bottom edge.
                                g.FillPolygon(brush, new Point[]{
                                new Point(left + width / 2 - 4, top + height - 9),
                                new Point(left + width / 2 + 4, top + height - 9),
                                new Point(left + width / 2, top + height - 3)
                            });
                                g.DrawLine(pen, left + 1, top + height - 1, left + width - 1, top + height - 1);
                                break;
                            }
                        case IconKind.Star:
                            {
                                float centerX = (float)(left + width / 2f);
                                float centerY = (float)(top + height / 2f);
                                // With 16 px bounds the outer radius is 7 and the inner radius 7 ×
                                // 0.38 ≈ 2.66.
                                float radius = width / 2f - 1f;
                                PointF[] points = new PointF[8];
                                for (int index = 0; index < 8; index++)
                                {
                                    // Steps of π/4 starting at -π/2 put point 0 straight up,
                                    // because the y axis grows downward; then points follow
                                    // clockwise every 45°.
                                    double angle = 0.7853981633974483 * index - 1.5707963267948966;
                                    // Even indices use the outer radius and odd indices the inner
                                    // one, so the eight points form a four-pointed star with tips
                                    // up, right, down and left.
                                    float length = index % 2 == 0 ? radius : (float)(radius * 0.38f);
                                    points[index] = new PointF((float)(centerX + Math.Cos(angle) * length), (float)(centerY + Math.Sin(angle) * length));
                                }
                                g.FillPolygon(brush, points);
                                break;
                            }
                        case IconKind.Settings:
                            {
                                // The hub is a fixed 8 px circle (radius 4) centered in the
                                // bounds, whatever their size.
                                g.DrawEllipse(pen, left + width / 2 - 4, top + height / 2 - 4, 8, 8);
                                for (int index = 0; index < 4; index++)
                                {
                                    double angle = 1.5707963267948966 * index;
                                    float centerX = (float)(left + width / 2f);
                                    float centerY = (float)(top + height / 2f);
                                    // Each spoke runs from 6 to 9 px from the center at 0°, 90°,
                                    // 180° and 270°, starting 2 px outside the hub.
                                    g.DrawLine(pen, (float)(centerX + Math.Cos(angle) * 6.0), (float)(centerY + Math.Sin(angle) * 6.0), (float)(centerX + Math.Cos(angle) * 9.0), (float)(centerY + Math.Sin(angle) * 9.0));
                                }
                                break;
                            }
                    }
                }
            }
            g.SmoothingMode = oldMode;
        }
    }
}
