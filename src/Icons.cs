/*
 * Draws toolbar icons as vector strokes and fills on a 24x24 design grid, scaled to whatever size
 * the caller asks for. Bitmap allocates a square 32-bit ARGB bitmap and hands its Graphics to
 * Draw. Draw saves the graphics state, maps the grid into the target rectangle, picks the shapes
 * for the requested Ico value, then restores the state. Undo and Redo share DrawUndo, with Redo
 * mirrored horizontally; Camera and Fit share the Brackets corner marks. Rounded rectangles come
 * from Gfx.RoundRect.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SnapMark
{
    /// <summary>Toolbar icons, drawn with GDI+ paths.</summary>
    internal static class Icons
    {
        /// <summary>Render an icon into a square bitmap.</summary>
        public static Bitmap Bitmap(Ico ico, int size, Color c)
        {
            // The caller owns the returned bitmap and must dispose it. The alpha channel keeps the
            // antialiased edges partly transparent, so the icon blends over any background.
            var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            // The stroke is in grid units, so it scales with the icon: at size 48 the scale is 2
            // and the line is 3.5 pixels wide.
            Draw(g, ico, new RectangleF(0, 0, size, size), c, 1.75f);
            return bmp;
        }

        static PointF P(float x, float y) => new(x, y);

        /// <summary>Draw onto a 24x24 grid scaled into <paramref name="r"/>.</summary>
        public static void Draw(Graphics g, Ico ico, RectangleF r, Color c, float stroke = 1.75f)
        {
            // Saving here and restoring at the end keeps the transform and smoothing changes below
            // from leaking into the caller's Graphics, which matters when Draw paints onto a
            // shared control surface.
            var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(r.X, r.Y);
            // Only the width sets the scale, so a non-square rectangle still gets a square icon
            // anchored at its top-left corner. For example, a width of 36 gives s = 1.5, so grid
            // point (12, 12) lands 18 pixels right of and below r's origin.
            float s = r.Width / 24f;
            g.ScaleTransform(s, s);
            // The pen is used after ScaleTransform, so its width is scaled as well. Round caps and
            // joins keep short strokes and corners soft at small sizes.
            using var pen = new Pen(c, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            // The solid brush serves the filled shapes: the Drag dots, the Record centre and the
            // Keyboard keys.
            using var brush = new SolidBrush(c);
            // An Ico value with no case below draws nothing, but the state is still restored.
            switch (ico)
            {
                case Ico.Select:
                    g.DrawPolygon(pen, new[] { P(6f, 3.5f), P(6f, 19f), P(10.3f, 15f), P(13.2f, 21f), P(15.8f, 19.8f), P(12.9f, 13.9f), P(18.6f, 13.6f) });
                    break;
                case Ico.Arrow:
                    g.DrawLine(pen, P(5f, 19f), P(18f, 6f));
                    g.DrawLines(pen, new[] { P(10.5f, 6f), P(18f, 6f), P(18f, 13.5f) });
                    break;
                case Ico.Line:
                    g.DrawLine(pen, P(5f, 19f), P(19f, 5f));
                    break;
                case Ico.Box:
                    // Each temporary GraphicsPath is disposed as soon as it has been drawn.
                    using (var path = Gfx.RoundRect(new RectangleF(4f, 5.5f, 16f, 13f), 2.5f)) g.DrawPath(pen, path);
                    break;
                case Ico.Ellipse:
                    g.DrawEllipse(pen, 3.5f, 5.5f, 17f, 13f);
                    break;
                case Ico.Pen:
                    g.DrawPolygon(pen, new[] { P(15.5f, 4.5f), P(19.5f, 8.5f), P(9f, 19f), P(4.5f, 19.5f), P(5f, 15f) });
                    g.DrawLine(pen, P(13.5f, 6.5f), P(17.5f, 10.5f));
                    break;
                case Ico.Highlight:
                    g.DrawPolygon(pen, new[] { P(8.5f, 14.5f), P(15.5f, 4.5f), P(19.5f, 7.5f), P(12.5f, 17.5f) });
                    g.DrawLines(pen, new[] { P(8.5f, 14.5f), P(7f, 18f), P(9.5f, 19.3f), P(12.5f, 17.5f) });
                    g.DrawLine(pen, P(3.5f, 21.3f), P(20.5f, 21.3f));
                    break;
                case Ico.Text:
                    g.DrawLine(pen, P(5.5f, 5.5f), P(18.5f, 5.5f));
                    g.DrawLine(pen, P(12f, 5.5f), P(12f, 19f));
                    g.DrawLine(pen, P(9.5f, 19f), P(14.5f, 19f));
                    break;
                case Ico.Step:
                    g.DrawEllipse(pen, 3.5f, 3.5f, 17f, 17f);
                    g.DrawLines(pen, new[] { P(10.2f, 9.2f), P(12.6f, 7.6f), P(12.6f, 16.4f) });
                    break;
                case Ico.Blur:
                    // 3x3 grid of small squares with varying opacity
                    int[] shades = { 255, 110, 200, 90, 255, 140, 200, 120, 255 };
                    for (int row = 0; row < 3; row++)
                    for (int col = 0; col < 3; col++)
                    {
                        // The shade is scaled by the colour's own alpha. With c.A = 255 a shade of
                        // 110 stays 110; with c.A = 128 it becomes 110 * 128 / 255 = 55 after
                        // integer division.
                        using var b = new SolidBrush(Color.FromArgb(shades[row * 3 + col] * c.A / 255, c));
                        // Cells are 4.6 wide on a 5.6 pitch, leaving a 1-unit gap, so the grid
                        // spans x from 4 to 19.8.
                        using var path = Gfx.RoundRect(new RectangleF(4f + col * 5.6f, 4f + row * 5.6f, 4.6f, 4.6f), 1f);
                        g.FillPath(b, path);
                    }
                    break;
                case Ico.Crop:
                    g.DrawLines(pen, new[] { P(7f, 3f), P(7f, 17f), P(21f, 17f) });
                    g.DrawLines(pen, new[] { P(3f, 7f), P(17f, 7f), P(17f, 21f) });
                    break;
                case Ico.Undo:
                    DrawUndo(g, pen);
                    break;
                case Ico.Redo:
                    // With the default prepend order, the scale applies to points before the
                    // translate, so x maps to 24 - x. Undo's arrowhead at x 4.5 therefore appears
                    // at 19.5 and points right.
                    g.TranslateTransform(24f, 0f);
                    g.ScaleTransform(-1f, 1f);
                    DrawUndo(g, pen);
                    break;
                case Ico.Copy:
                    using (var front = Gfx.RoundRect(new RectangleF(8f, 8f, 12f, 12f), 2.5f)) g.DrawPath(pen, front);
                    // The back page shows only its left and top edges, joined by a curved corner;
                    // the front square stands in for the rest of its outline.
                    using (var back = new GraphicsPath())
                    {
                        back.AddLine(4, 15.5f, 4, 6.5f);
                        back.AddBezier(4, 6.5f, 4, 5.1f, 5.1f, 4, 6.5f, 4);
                        back.AddLine(6.5f, 4, 15.5f, 4);
                        g.DrawPath(pen, back);
                    }
                    break;
                case Ico.Save:
                    g.DrawLine(pen, P(12f, 4f), P(12f, 14.5f));
                    g.DrawLines(pen, new[] { P(7.5f, 10.5f), P(12f, 15f), P(16.5f, 10.5f) });
                    g.DrawLines(pen, new[] { P(4.5f, 15f), P(4.5f, 19.5f), P(19.5f, 19.5f), P(19.5f, 15f) });
                    break;
                case Ico.ChevronDown:
                    g.DrawLines(pen, new[] { P(7f, 10f), P(12f, 15f), P(17f, 10f) });
                    break;
                case Ico.Drag:
                    // Two columns times three rows give six dots of radius 1.6 centred on the
                    // listed points.
                    foreach (float x in new[] { 9f, 15f })
                        foreach (float y in new[] { 6f, 12f, 18f })
                            g.FillEllipse(brush, x - 1.6f, y - 1.6f, 3.2f, 3.2f);
                    break;
                case Ico.Camera:
                    // The Camera icon is the Fit brackets plus a circle of radius 3.5 centred at
                    // (12, 12).
                    Brackets(g, pen);
                    g.DrawEllipse(pen, 8.5f, 8.5f, 7f, 7f);
                    break;
                case Ico.Fit:
                    Brackets(g, pen);
                    break;
                case Ico.Plus:
                    g.DrawLine(pen, P(12f, 5f), P(12f, 19f));
                    g.DrawLine(pen, P(5f, 12f), P(19f, 12f));
                    break;
                case Ico.Minus:
                    g.DrawLine(pen, P(5f, 12f), P(19f, 12f));
                    break;
                case Ico.Check:
                    g.DrawLines(pen, new[] { P(5f, 12.5f), P(10f, 17.5f), P(19f, 7f) });
                    break;
                case Ico.Folder:
                    g.DrawPolygon(pen, new[] { P(3.5f, 6f), P(9.5f, 6f), P(11.5f, 8.5f), P(20.5f, 8.5f), P(20.5f, 18.5f), P(3.5f, 18.5f) });
                    break;
                case Ico.Image:
                    using (var path = Gfx.RoundRect(new RectangleF(3.5f, 4.5f, 17f, 15f), 2.5f)) g.DrawPath(pen, path);
                    g.DrawLines(pen, new[] { P(4f, 17f), P(9.5f, 11.5f), P(15f, 17f) });
                    g.DrawLines(pen, new[] { P(13f, 15f), P(15.5f, 12.5f), P(20f, 17f) });
                    g.DrawEllipse(pen, 14.5f, 7.5f, 3f, 3f);
                    break;
                case Ico.Timer:
                    // The circle is centred at (12, 13) with radius 8, leaving room above it for
                    // the short bar at y 2.5.
                    g.DrawEllipse(pen, 4, 5, 16, 16);
                    g.DrawLines(pen, new[] { P(12f, 9f), P(12f, 13f), P(14.5f, 15f) });
                    g.DrawLine(pen, P(10f, 2.5f), P(14f, 2.5f));
                    break;
                case Ico.Close:
                    g.DrawLine(pen, P(6f, 6f), P(18f, 18f));
                    g.DrawLine(pen, P(18f, 6f), P(6f, 18f));
                    break;
                case Ico.Record:
                    g.DrawEllipse(pen, 3.5f, 3.5f, 17f, 17f);
                    g.FillEllipse(brush, 8f, 8f, 8f, 8f);
                    break;
                case Ico.Keyboard:
                    using (var path = Gfx.RoundRect(new RectangleF(2.5f, 6f, 19f, 12.5f), 2.5f)) g.DrawPath(pen, path);
                    foreach (float x in new[] { 6.5f, 10f, 13.5f, 17f })
                    {
                        // Each dot is 1.8 wide, shifted left by half its width and up by 0.6,
                        // giving two rows of four keys above the space-bar line.
                        g.FillEllipse(brush, x - 0.9f, 9f - 0.6f, 1.8f, 1.8f);
                        g.FillEllipse(brush, x - 0.9f, 12f - 0.6f, 1.8f, 1.8f);
                    }
                    g.DrawLine(pen, P(8.5f, 15.5f), P(15.5f, 15.5f));
                    break;
                case Ico.Settings:
                    // Three slider rows are drawn. Each line stops at the edge of its knob circle;
                    // in row one the knob spans x 11 to 15, so the line pieces run 4 to 11 and 15
                    // to 20.
                    g.DrawLine(pen, P(4f, 7f), P(11f, 7f));
                    g.DrawEllipse(pen, 11, 5, 4, 4);
                    g.DrawLine(pen, P(15f, 7f), P(20f, 7f));
                    g.DrawLine(pen, P(4f, 12f), P(6.5f, 12f));
                    g.DrawEllipse(pen, 6.5f, 10f, 4, 4);
                    g.DrawLine(pen, P(10.5f, 12f), P(20f, 12f));
                    g.DrawLine(pen, P(4f, 17f), P(13f, 17f));
                    g.DrawEllipse(pen, 13, 15, 4, 4);
                    g.DrawLine(pen, P(17f, 17f), P(20f, 17f));
                    break;
                case Ico.Clipboard:
                    using (var path = Gfx.RoundRect(new RectangleF(5f, 4.5f, 14f, 16.5f), 2.5f)) g.DrawPath(pen, path);
                    using (var clip = Gfx.RoundRect(new RectangleF(9f, 3f, 6f, 3.5f), 1.2f)) g.DrawPath(pen, clip);
                    break;
            }
            // Restoring here undoes the translate, the scale and the Redo mirror together.
            g.Restore(state);
        }

        /// <summary>
        /// Draws a left-pointing arrowhead at (4.5, 9), a straight run right to 14.5, then a curve
        /// down and back left that ends at (11, 20). Redo reuses it under the mirror, so every
        /// point must stay inside 0..24 to remain inside the rectangle after flipping.
        /// </summary>
        static void DrawUndo(Graphics g, Pen pen)
        {
            g.DrawLines(pen, new[] { P(9f, 4.5f), P(4.5f, 9f), P(9f, 13.5f) });
            using var path = new GraphicsPath();
            path.AddLine(4.5f, 9f, 14.5f, 9f);
            // Two cubic Beziers approximate quarter arcs of radius 5.5 about (14.5, 14.5), turning
            // from heading right to heading down and then to heading left.
            path.AddBezier(14.5f, 9f, 17.8f, 9f, 20f, 11.2f, 20f, 14.5f);
            path.AddBezier(20f, 14.5f, 20f, 17.8f, 17.8f, 20f, 14.5f, 20f);
            path.AddLine(14.5f, 20f, 11f, 20f);
            g.DrawPath(pen, path);
        }

        /// <summary>
        /// Four L-shaped corner marks with 5-unit arms frame the square from 4 to 20, leaving the
        /// middle of each edge open.
        /// </summary>
        static void Brackets(Graphics g, Pen pen)
        {
            g.DrawLines(pen, new[] { P(4f, 9f), P(4f, 4f), P(9f, 4f) });
            g.DrawLines(pen, new[] { P(15f, 4f), P(20f, 4f), P(20f, 9f) });
            g.DrawLines(pen, new[] { P(20f, 15f), P(20f, 20f), P(15f, 20f) });
            g.DrawLines(pen, new[] { P(9f, 20f), P(4f, 20f), P(4f, 15f) });
        }
    }
}
