using System.Drawing.Drawing2D;
using Microsoft.Win32;

namespace SnapMark;

/// <summary>
/// The colours, fonts and small drawing helpers every window shares, in a dark and a light
/// variant that follow the system's app theme.
/// </summary>
internal static class Theme
{
    const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>The last value read from the registry, so only a real system change is followed.</summary>
    static bool _systemDark;

    static Theme()
    {
        _systemDark = ReadSystemDark();
        IsDark = _systemDark;
        try { SystemEvents.UserPreferenceChanged += (_, _) => OnSystemChanged(); }
        catch (Exception) { /* no system events on this host: the theme just stays as read */ }
    }

    /// <summary>True while the dark variant is in use.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>
    /// Raised when the variant changes, by <see cref="Force"/> or by the system setting; the
    /// latter arrives on the system-events thread.
    /// </summary>
    public static event Action? Changed;

    /// <summary>Uses the given variant whatever the system says (Demo and SelfTest render both).</summary>
    public static void Force(bool dark)
    {
        IsDark = dark;
        Changed?.Invoke();
    }

    static bool ReadSystemDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // 0 means the apps use the dark theme; a missing value means light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch (Exception) { return false; }
    }

    static void OnSystemChanged()
    {
        bool dark = ReadSystemDark();
        // Many unrelated preferences raise this event; only a change of the theme value counts.
        if (dark == _systemDark) return;
        _systemDark = dark;
        IsDark = dark;
        Changed?.Invoke();
    }

    static Color Pick(int dark, int light) => Color.FromArgb(unchecked((int)0xFF000000) | (IsDark ? dark : light));

    // ---------------------------------------------------------------- colours
    /// <summary>Window background and the editor's workspace.</summary>
    public static Color Bg => Pick(0x15161C, 0xF2F3F8);
    /// <summary>The editor's header bar.</summary>
    public static Color Header => Pick(0x1C1D25, 0xFFFFFF);
    /// <summary>Cards, panels and menus.</summary>
    public static Color Surface => Pick(0x24252F, 0xFFFFFF);
    /// <summary>Hovered or selected things on a surface.</summary>
    public static Color SurfaceHi => Pick(0x31333F, 0xECEDF4);
    public static Color Border => Pick(0x3B3D4B, 0xD9DBE5);
    public static Color Divider => Pick(0x30323D, 0xE4E6EE);
    /// <summary>The dots of the workspace backdrop.</summary>
    public static Color Dot => Pick(0x2B2D38, 0xD3D6E2);
    public static Color Text => Pick(0xECEDF4, 0x1A1B23);
    public static Color TextDim => Pick(0xA7AABB, 0x50546A);
    public static Color TextFaint => Pick(0x6E7185, 0x8D90A4);
    public static Color Accent => Pick(0x6A6FF5, 0x5B5FEF);
    public static Color Accent2 => Pick(0x9A63F6, 0x8B52F2);
    /// <summary>Accent-coloured text and glyphs, readable on Bg and Surface.</summary>
    public static Color AccentText => Pick(0xA9A8FF, 0x4C44D9);
    public static Color Good => Pick(0x4ADE80, 0x17A34A);
    /// <summary>Tooltips and hint bars are dark in both variants.</summary>
    public static Color Tooltip => Pick(0x33353F, 0x22232B);
    public static Color TooltipText => Pick(0xF4F4F8, 0xF4F4F8);
    public static Color TooltipDim => Pick(0xAEB0C0, 0xA6A8B8);
    /// <summary>Drawn over the dimmed screen, so the same in both variants.</summary>
    public static Color OverlayAccent => Color.FromArgb(0x5B, 0x7B, 0xFF);
    public static Color OverlayAccent2 => Color.FromArgb(0x9B, 0x5C, 0xFF);

    // ------------------------------------------------------------------ text
    static readonly Dictionary<(float, bool), Font> _fonts = new();

    /// <summary>Segoe UI at a pixel size; cached, so callers never dispose it.</summary>
    public static Font Font(float px, bool bold = false)
    {
        lock (_fonts)
        {
            var key = (px, bold);
            if (!_fonts.TryGetValue(key, out var f))
                _fonts[key] = f = new Font("Segoe UI", Math.Max(1f, px), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            return f;
        }
    }

    /// <summary>Centred both ways on one line, cut with an ellipsis when too long.</summary>
    public static readonly StringFormat Center = new(StringFormatFlags.NoWrap)
    {
        Alignment = StringAlignment.Center,
        LineAlignment = StringAlignment.Center,
        Trimming = StringTrimming.EllipsisCharacter,
    };

    /// <summary>Left-aligned and vertically centred on one line, cut with an ellipsis.</summary>
    public static readonly StringFormat CenterLeft = new(StringFormatFlags.NoWrap)
    {
        Alignment = StringAlignment.Near,
        LineAlignment = StringAlignment.Center,
        Trimming = StringTrimming.EllipsisCharacter,
    };

    // Same layout as the drawing formats, so a measured width holds the drawn string; trailing
    // spaces count because hint bars are built from spaced tokens.
    static readonly StringFormat Measure = new(StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces);

    /// <summary>The width the string takes when drawn with <see cref="CenterLeft"/>.</summary>
    public static float TextWidth(Graphics g, string text, Font font)
        => text.Length == 0 ? 0 : g.MeasureString(text, font, PointF.Empty, Measure).Width;

    // --------------------------------------------------------------- colour maths
    /// <summary>The colour with its alpha multiplied by <paramref name="alpha"/> (0–1).</summary>
    public static Color A(Color c, float alpha)
        => Color.FromArgb(Clamp(c.A * alpha), c.R, c.G, c.B);

    /// <summary>From a (t = 0) to b (t = 1); t outside that range extrapolates, clamped per channel.</summary>
    public static Color Lerp(Color a, Color b, float t)
        => Color.FromArgb(Clamp(a.A + (b.A - a.A) * t), Clamp(a.R + (b.R - a.R) * t),
                          Clamp(a.G + (b.G - a.G) * t), Clamp(a.B + (b.B - a.B) * t));

    static int Clamp(float v) => (int)Math.Round(Math.Clamp(v, 0f, 255f));

    // ---------------------------------------------------------------- drawing
    /// <summary>
    /// A soft shadow under a rounded rectangle, a little low: <paramref name="a"/> alpha well
    /// inside, half of it at the edge, fading out <paramref name="blur"/> pixels beyond it.
    /// </summary>
    public static void Shadow(Graphics g, RectangleF r, float radius, float blur, int a)
    {
        if (a <= 0 || r.Width <= 0 || r.Height <= 0) return;
        blur = Math.Max(1f, blur);
        float top = Math.Min(a, 255) / 255f;
        // Stacked translucent fills, from `blur` outside the edge to `blur` inside it, about a
        // pixel apart. Each one's alpha brings the overlap inside it to a smoothstep fall-off, so
        // the stack looks like a blurred edge rather than a band.
        int steps = Math.Clamp((int)MathF.Ceiling(2 * blur), 4, 40);
        float clear = 1f;   // 1 - the alpha reached so far
        using var brush = new SolidBrush(Color.Black);
        var oldMode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float drop = blur * 0.25f;
        for (int k = 0; k < steps; k++)
        {
            float x = 1f - (k + 0.5f) / steps;                 // 1 at the outside, 0 inside
            float want = top * (1f - x * x * (3f - 2f * x));   // smoothstep
            int alpha = (int)MathF.Round((1f - (1f - want) / clear) * 255f);
            if (alpha <= 0) continue;
            float grow = blur * (2f * x - 1f);
            var lr = RectangleF.Inflate(r, grow, grow);
            lr.Y += drop;
            if (lr.Width <= 0 || lr.Height <= 0) continue;
            clear *= 1f - alpha / 255f;
            brush.Color = Color.FromArgb(alpha, 0, 0, 0);
            using var path = Gfx.RoundRect(lr, Math.Max(0, radius + grow));
            // Filled as a polygon: libgdiplus paints a FillPath's edge twice, which turns the
            // stacked edges into visible rings.
            path.Flatten();
            g.FillPolygon(brush, path.PathPoints);
        }
        g.SmoothingMode = oldMode;
    }

    /// <summary>A floating panel: shadow, Surface fill and a hairline Border edge.</summary>
    public static void Panel(Graphics g, RectangleF r, float radius, float s)
    {
        Shadow(g, r, radius, 18 * s, IsDark ? 120 : 50);
        using var path = Gfx.RoundRect(r, radius);
        using var fill = new SolidBrush(Surface);
        using var edge = new Pen(Border, 1f);
        g.FillPath(fill, path);
        g.DrawPath(edge, path);
    }

    /// <summary>
    /// A left-to-right Accent → Accent2 gradient over <paramref name="r"/>, lightened towards
    /// white for a positive <paramref name="lighten"/> and darkened towards black for a negative one.
    /// </summary>
    public static LinearGradientBrush AccentBrush(RectangleF r, float lighten = 0)
    {
        Color to = lighten >= 0 ? Color.White : Color.Black;
        float t = Math.Abs(lighten);
        // Inflated by a pixel (and never empty) so the gradient's wrap seam stays off the shape.
        var box = new RectangleF(r.X - 1, r.Y - 1, Math.Max(1, r.Width) + 2, Math.Max(1, r.Height) + 2);
        return new LinearGradientBrush(box, Lerp(Accent, to, t), Lerp(Accent2, to, t), 0f);
    }

    /// <summary>
    /// A small key cap (for tooltips and hint bars, which are dark in both variants) whose left
    /// edge is at x, centred vertically on cy. Returns its width; with measureOnly nothing is drawn.
    /// </summary>
    public static float Keycap(Graphics g, string text, float x, float cy, float s, bool measureOnly = false)
    {
        var font = Font(11.5f * s, true);
        float w = Math.Max(22 * s, TextWidth(g, text, font) + 12 * s), h = 21 * s;
        if (measureOnly) return w;
        var box = new RectangleF(x, cy - h / 2, w, h);
        using (var path = Gfx.RoundRect(box, 5 * s))
        using (var fill = new SolidBrush(Color.FromArgb(34, 255, 255, 255)))
        using (var edge = new Pen(Color.FromArgb(70, 255, 255, 255), 1f))
        {
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
        }
        using (var b = new SolidBrush(TooltipText))
            g.DrawString(text, font, b, box, Center);
        return w;
    }

    /// <summary>
    /// Matches a window's title bar to the theme: dark mode on or off and the caption colour
    /// (Windows 11; older systems ignore the attributes).
    /// </summary>
    public static void StyleTitleBar(IntPtr hwnd, Color caption)
    {
        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_CAPTION_COLOR = 35;
        try
        {
            int dark = IsDark ? 1 : 0;
            Native.DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            int colorRef = caption.R | caption.G << 8 | caption.B << 16;   // COLORREF is 0x00BBGGRR
            Native.DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref colorRef, sizeof(int));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // No DWM here: the title bar keeps the system look.
        }
    }
}
