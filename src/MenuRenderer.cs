/*
 * Paints tool-strip menus in Theme colors: a flat Surface background, a one-pixel Border outline,
 * a rounded SurfaceHi highlight on hovered enabled items, accent check boxes, and Divider
 * separators. The nested Colors table feeds the same theme values to base-class drawing that is
 * not overridden. All colors are read from Theme at paint time, so a theme switch shows on the
 * next repaint.
 */
using System.Drawing.Drawing2D;

namespace SnapMark;

/// <summary>Themed tray/dropdown menus.</summary>
internal sealed class MenuRenderer : ToolStripProfessionalRenderer
{
    public MenuRenderer() : base(new Colors())
    {
        // Square corners, matching the plain rectangle that OnRenderToolStripBorder draws.
        RoundedEdges = false;
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        => e.Graphics.Clear(Theme.Surface);

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(Theme.Border);
        // Subtracting 1 keeps the right and bottom lines inside the strip's bounds.
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    /// <summary>
    /// Empty, so no image margin column is drawn over the Surface background.
    /// </summary>
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (!e.Item.Selected || !e.Item.Enabled) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // DPI scale of the owning strip, falling back to 1 when there is no owner.
        float s = (e.Item.Owner?.DeviceDpi / 96f) ?? 1f;
        // Insets the highlight 4 px horizontally (scaled) and 1 px vertically.
        var r = new RectangleF(4 * s, 1f, e.Item.Width - 8 * s, e.Item.Height - 2);
        using var path = Gfx.RoundRect(r, 6 * s);
        using var b = new SolidBrush(Theme.SurfaceHi);
        g.FillPath(b, path);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Enabled ? Theme.Text : Theme.TextFaint;
        if (e.Item is ToolStripMenuItem && e.Item.Owner is ToolStripDropDownMenu)
        {
            // Center text vertically within the item
            var r = e.TextRectangle;
            // Stretches the text box to the full item height and swaps bottom alignment for
            // vertical centering.
            e.TextRectangle = new Rectangle(r.X, 0, r.Width, e.Item.Height);
            e.TextFormat = (e.TextFormat & ~TextFormatFlags.Bottom) | TextFormatFlags.VerticalCenter;
        }
        base.OnRenderItemText(e);
    }

    protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
    {
        if (e.Image is null || e.Item.Owner is not ToolStripDropDownMenu)
        {
            base.OnRenderItemImage(e);
            return;
        }

        // Center the glyph vertically within the item
        var r = e.ImageRectangle;
        // For example, a 28 px item with a 16 px image draws the image at y = 6.
        var centered = new Rectangle(r.X, (e.Item.Height - r.Height) / 2, r.Width, r.Height);
        e.Graphics.DrawImage(e.Image, centered);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        int y = e.Item.Height / 2;
        using var pen = new Pen(Theme.Divider);
        // Fixed 12 px insets at both ends, not scaled by DPI.
        e.Graphics.DrawLine(pen, 12, y, e.Item.Width - 12, y);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = e.ImageRectangle;
        // An accent rounded square one pixel larger on each side, with a white check inset one
        // pixel.
        using var path = Gfx.RoundRect(new RectangleF(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2), 4f);
        using var fill = new SolidBrush(Theme.Accent);
        g.FillPath(fill, path);
        Icons.Draw(g, Ico.Check, new RectangleF(r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2), Color.White, 3f);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Theme.TextDim;
        base.OnRenderArrow(e);
    }

    private sealed class Colors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Theme.Surface;
        public override Color ImageMarginGradientBegin => Theme.Surface;
        public override Color ImageMarginGradientMiddle => Theme.Surface;
        public override Color ImageMarginGradientEnd => Theme.Surface;
        public override Color MenuBorder => Theme.Border;
        public override Color MenuItemSelected => Theme.SurfaceHi;
        public override Color MenuItemBorder => Theme.SurfaceHi;
        public override Color SeparatorDark => Theme.Divider;
        public override Color SeparatorLight => Theme.Divider;
    }
}
