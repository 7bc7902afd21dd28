namespace SnapMark;

/// <summary>The SnapMark logo: an accent-gradient tile with the capture glyph on it.</summary>
internal static class AppIcon
{
    static Icon? _icon;

    /// <summary>The logo at <paramref name="size"/> pixels square, as a new bitmap the caller disposes.</summary>
    public static Bitmap Draw(int size)
    {
        size = Math.Max(1, size);
        var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Half a pixel in from the edge so the anti-aliased rim is not cut off.
        var tile = new RectangleF(0.5f, 0.5f, size - 1f, size - 1f);
        using (var path = Gfx.RoundRect(tile, size * 0.26f))
        {
            using (var fill = Theme.AccentBrush(tile))
                g.FillPath(fill, path);
            // A faint sheen on the upper half gives the tile some depth.
            var top = new RectangleF(tile.X, tile.Y, tile.Width, tile.Height * 0.5f);
            using var sheen = new System.Drawing.Drawing2D.LinearGradientBrush(
                RectangleF.Inflate(top, 0, 1), Color.FromArgb(50, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f);
            var clip = g.Clip;
            g.SetClip(path);
            g.FillRectangle(sheen, top);
            g.Clip = clip;
        }
        // The glyph is drawn heavier at small sizes so it stays legible in the tray.
        float inset = size * 0.17f;
        float stroke = size <= 20 ? 2.6f : 2.2f;
        Icons.Draw(g, Ico.Camera, new RectangleF(inset, inset, size - inset * 2, size - inset * 2), Color.White, stroke);
        return bmp;
    }

    /// <summary>The logo as an icon for windows and the tray, made once.</summary>
    public static Icon Get()
    {
        if (_icon != null) return _icon;
        using var bmp = Draw(32);
        // FromHandle does not own the HICON; it lives as long as the program, like the icon.
        _icon = Icon.FromHandle(bmp.GetHicon());
        return _icon;
    }
}
