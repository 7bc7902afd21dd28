/*
 * Freezes the whole virtual screen into one bitmap, then shows one topmost borderless form per
 * monitor that paints a dimmed copy of that frame and lets the user hover a window, drag a
 * rectangle, confirm with Enter, or cancel. Each OverlayForm turns its mouse events into
 * virtual-screen coordinates and forwards them to the shared CaptureSession. The session holds
 * cursor, hover and selection state and invalidates every form on each change, so all monitors
 * repaint together. The screen is copied before any overlay is shown, so the overlays are not in
 * the frame. Finish closes the overlays and then either reports the rectangle or hands over a crop
 * of the frozen frame.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace SnapMark;

/// <summary>Freeze-frame overlay: captures the whole virtual screen first, then lets the user pick a region.</summary>
sealed class CaptureSession : IDisposable
{
    /// <summary>
    /// The running session; Start returns early while it is set, and Close clears it only if it
    /// still refers to the closing instance.
    /// </summary>
    static CaptureSession? _active;
    public static bool IsActive => _active != null;

    /// <summary>
    /// Reading is true only for Clipboard; assigning false sets Editor, so a session in Record mode
    /// switches to Editor.
    /// </summary>
    public bool ClipboardMode { get => Mode == CaptureMode.Clipboard; set => Mode = value ? CaptureMode.Clipboard : CaptureMode.Editor; }

    readonly Bitmap _full;
    /// <summary>
    /// Virtual-screen bounds at capture time; X and Y can be negative, and every crop subtracts
    /// them to turn screen coordinates into bitmap coordinates.
    /// </summary>
    readonly Rectangle _vs;
    /// <summary>
    /// Checked in list order by Pick, so the first rectangle containing the point wins.
    /// </summary>
    readonly List<Rectangle> _windows;
    readonly Action<Bitmap> _done;
    readonly List<OverlayForm> _forms = new();

    // state
    public Point Cursor;
    /// <summary>
    /// The region a click or Enter picks; recomputed on every move while the button is up and left
    /// unchanged during a press.
    /// </summary>
    public Rectangle? Hover;
    /// <summary>
    /// Drag rectangle with exclusive right and bottom edges, set only while dragging.
    /// </summary>
    public Rectangle? Selection;
    public bool Dragging;
    public CaptureMode Mode;
    /// <summary>
    /// When set, Finish reports the rectangle instead of cropping; Begin leaves it null.
    /// </summary>
    Action<Rectangle>? _doneRect;

    internal CaptureSession(Bitmap full, Rectangle virtualScreen, List<Rectangle> windows, Action<Bitmap> done)
    {
        _full = full;
        _vs = virtualScreen;
        _windows = windows;
        _done = done;
    }

    public static void Begin(Action<Bitmap> done, bool clipboardMode = false) => Start(done, null, clipboardMode ? CaptureMode.Clipboard : CaptureMode.Editor);

    /// <summary>
    /// The bitmap callback is null here, which is harmless because Finish checks _doneRect first
    /// and returns before calling _done.
    /// </summary>
    public static void BeginSelect(Action<Rectangle> done, CaptureMode mode) => Start(null, done, mode);

    static void Start(Action<Bitmap>? done, Action<Rectangle>? doneRect, CaptureMode mode)
    {
        if (_active != null) return;
        var vs = SystemInformation.VirtualScreen;
        // Copying from (vs.X, vs.Y) to (0, 0) makes bitmap pixel (0, 0) the top-left corner of the
        // virtual screen.
        var full = new Bitmap(vs.Width, vs.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(full))
            g.CopyFromScreen(vs.X, vs.Y, 0, 0, vs.Size, CopyPixelOperation.SourceCopy);

        var windows = Native.TopLevelWindows();
        _active = new CaptureSession(full, vs, windows, done!) { Mode = mode, _doneRect = doneRect };
        _active.ShowOverlays();
    }

    void ShowOverlays()
    {
        // Hover is computed before any form is shown, so the first paint already highlights a
        // region.
        Cursor = System.Windows.Forms.Cursor.Position;
        Hover = Pick(Cursor);
        OverlayForm? focusForm = null;
        foreach (var screen in Screen.AllScreens)
        {
            var form = new OverlayForm(this, screen.Bounds);
            _forms.Add(form);
            form.Show();
            // The form on the monitor under the cursor gets focus, falling back to the first form
            // if no monitor contains it.
            if (screen.Bounds.Contains(Cursor)) focusForm = form;
        }
        focusForm ??= _forms[0];
        focusForm.Activate();
        // Key handling depends on an overlay being the foreground window, since Esc and Enter
        // arrive through OnKeyDown.
        Native.SetForegroundWindow(focusForm.Handle);
    }

    /// <summary>Crops the captured frame using a rect in virtual-screen coordinates.</summary>
    internal Bitmap CropVirtual(Rectangle screenRect, System.Drawing.Imaging.PixelFormat format)
    {
        // Example: virtual screen origin (-1920, 0) and screen rect at (-1900, 100) give bitmap
        // rect (20, 100) with the same size.
        var r = new Rectangle(screenRect.X - _vs.X, screenRect.Y - _vs.Y, screenRect.Width, screenRect.Height);
        return Gfx.Crop(_full, r, format);
    }

    Rectangle Pick(Point p)
    {
        foreach (var w in _windows)
            if (w.Contains(p))
            {
                // A window lying wholly outside the virtual screen intersects to empty and is
                // skipped in favour of later entries.
                var c = Rectangle.Intersect(w, _vs);
                if (c.Width > 0 && c.Height > 0) return c;
            }
        // Fallback when no window contains the point: the bounds of the monitor at that point.
        return Screen.FromPoint(p).Bounds;
    }

    /// <summary>
    /// Right and Bottom are exclusive, hence the minus one; a virtual screen spanning X 0 to 1920
    /// clamps X to at most 1919.
    /// </summary>
    Point Clamp(Point p) => new(Math.Clamp(p.X, _vs.Left, _vs.Right - 1), Math.Clamp(p.Y, _vs.Top, _vs.Bottom - 1));

    internal static void Dbg(string s)
    {
        // Logs only when the variable is exactly "1"; write failures are swallowed so logging
        // cannot interrupt a capture.
        if (Environment.GetEnvironmentVariable("SNAPMARK_DEBUG") != "1") return;
        try
        {
            System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SnapMark", "log.txt"),
                $"{DateTime.Now:HH:mm:ss.fff} {s}{Environment.NewLine}");
        }
        catch { }
    }

    // input
    bool _down;
    Point _start;

    public void PointerDown(Point p, MouseButtons button)
    {
        // A right press cancels the whole session, even in the middle of a drag.
        if (button == MouseButtons.Right) { Cancel(); return; }
        if (button != MouseButtons.Left) return;
        _down = true;
        _start = Clamp(p);
        Cursor = _start;
        Dbg($"down {p} hover={Hover}");
    }

    public void PointerMove(Point p)
    {
        Cursor = Clamp(p);
        if (_down)
        {
            // Movement over 3 pixels on either axis turns the press into a drag; smaller jitter
            // keeps it a click on the hovered region. Dragging then stays set until release.
            if (!Dragging && (Math.Abs(Cursor.X - _start.X) > 3 || Math.Abs(Cursor.Y - _start.Y) > 3)) Dragging = true;
            // The +1 includes both end pixels: start (10,10) and cursor (5,20) give LTRB
            // (5,10,11,21), a 6 × 11 selection.
            if (Dragging)
                Selection = Rectangle.FromLTRB(
                    Math.Min(_start.X, Cursor.X), Math.Min(_start.Y, Cursor.Y),
                    Math.Max(_start.X, Cursor.X) + 1, Math.Max(_start.Y, Cursor.Y) + 1);
        }
        else Hover = Pick(Cursor);
        // Every form repaints because a selection can span monitors and the crosshair moves
        // between them.
        InvalidateAll();
    }

    public void PointerUp(Point p, MouseButtons button)
    {
        Dbg($"up {p} dragging={Dragging} sel={Selection} hover={Hover}");
        // Releases that don't follow a left press on this session are ignored.
        if (!_down || button != MouseButtons.Left) return;
        _down = false;
        // For a click the hover is the one computed before the press, since it is not updated
        // while the button is down.
        var choice = Dragging ? Selection : Hover;
        Dragging = false;
        Selection = null;
        // A null choice or one under 3 pixels in either dimension is dropped and the overlay stays
        // open.
        if (choice is { Width: >= 3, Height: >= 3 } r) Finish(r);
        else InvalidateAll();
    }

    public void ConfirmHover()
    {
        // Unlike a mouse release, Enter applies no minimum size to the hovered region.
        if (Hover is { } r) Finish(r);
    }

    void Finish(Rectangle r)
    {
        // Keeps the reported or cropped region inside the captured frame, for example when a
        // monitor's bounds are picked.
        r = Rectangle.Intersect(r, _vs);
        if (_doneRect != null)
        {
            // Close runs before the callback, so _active is already cleared and the callback can
            // start a new session.
            Close();
            _doneRect(r);
            return;
        }
        // The crop is taken before Close, because Close can dispose _full immediately when no form
        // handle exists.
        var crop = CropVirtual(r, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        Close();
        _done(crop);
    }

    public void Cancel() => Close();

    public void Dispose() => Close();

    void Close()
    {
        if (ReferenceEquals(_active, this)) _active = null;
        // The list is copied and cleared first, so InvalidateAll and a repeated Close find no
        // forms.
        var forms = _forms.ToList();
        _forms.Clear();
        foreach (var f in forms) f.Hide();
        var host = forms.Count > 0 ? forms[0] : null;

        void teardown()
        {
            foreach (var f in forms) f.Dispose();
            _full.Dispose();
        }
        // Disposal is posted to the first form's message queue so it runs after the mouse or key
        // handler that led here has returned; without a handle it happens at once.
        if (host is { IsHandleCreated: true }) host.BeginInvoke(teardown);
        else teardown();
    }

    void InvalidateAll() { foreach (var f in _forms) f.Invalidate(); }

    // painting
    public void Render(Graphics g, OverlayForm f)
    {
        // Scale factor for this monitor, e.g. 144 DPI gives 1.5.
        float s = f.DeviceDpi / 96f;
        var sb = f.ScreenBounds;
        var local = new Rectangle(0, 0, sb.Width, sb.Height);

        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        // dimmed frozen frame over the whole screen
        g.CompositingMode = CompositingMode.SourceCopy;
        // SourceCopy with a half-pixel offset copies the dimmed pixels one to one, without
        // blending over stale content.
        g.DrawImage(f.Dimmed, local, local, GraphicsUnit.Pixel);
        g.CompositingMode = CompositingMode.SourceOver;
        g.PixelOffsetMode = PixelOffsetMode.Default;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        Rectangle? sel = Dragging ? Selection : Hover;
        if (sel is { } rawSel)
        {
            // The selection in this monitor's local coordinates may extend past its edges; only
            // the visible intersection gets the undimmed pixels.
            var rel = new Rectangle(rawSel.X - sb.X, rawSel.Y - sb.Y, rawSel.Width, rawSel.Height);
            var vis = Rectangle.Intersect(rel, local);
            if (!vis.IsEmpty)
            {
                g.CompositingMode = CompositingMode.SourceCopy;      // restore true colours in the selection
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(f.Clear, vis, vis, GraphicsUnit.Pixel);
                g.CompositingMode = CompositingMode.SourceOver;
                g.PixelOffsetMode = PixelOffsetMode.Default;
            }

            // Uses the unclipped rectangle, so border segments lying on another monitor simply
            // fall outside this form.
            var rr = new RectangleF(rel.X, rel.Y, rel.Width, rel.Height);

            // accent glow behind the border
            for (int i = 3; i >= 1; i--)
            {
                // Three rings, fainter further out: alpha 22 at an inset of 5.4·s, 55 at 3.6·s,
                // 120 at 1.8·s.
                int a = i == 3 ? 22 : i == 2 ? 55 : 120;
                using var pen = new Pen(Color.FromArgb(a, Theme.OverlayAccent), 2.2f * s);
                var ring = RectangleF.Inflate(rr, i * 1.8f * s, i * 1.8f * s);
                g.DrawRectangle(pen, ring.X, ring.Y, ring.Width, ring.Height);
            }
            // crisp white border + rounded corner ticks
            using (var pen = new Pen(Color.FromArgb(235, 255, 255, 255), 1.25f * s))
                g.DrawRectangle(pen, rr.X, rr.Y, rr.Width, rr.Height);
            EditorForm.Corners(g, rr, s, Color.White);

            // pixel dimensions badge, docked outside the selection
            string dim = $"{rawSel.Width} × {rawSel.Height}";
            float badgeH = 24f * s;
            // Badge placement: 12·s below the selection; if that passes the bottom margin, above
            // it; if that passes the top, inside its top-left corner. With s = 1 on a 1080-pixel
            // monitor and the selection bottom at 1060, 1060 + 12 + 24 exceeds 1076, so it moves
            // above.
            var at = new PointF(rr.X, rr.Bottom + 12f * s);
            if (at.Y + badgeH > sb.Height - 4 * s) at.Y = rr.Y - badgeH - 12f * s;
            if (at.Y < 4 * s) at = new PointF(rr.X + 12f * s, rr.Y + 12f * s);
            // Leaves 120·s at the right edge, never clamping below 4·s on narrow monitors.
            at.X = Math.Clamp(at.X, 4f * s, Math.Max(4f * s, sb.Width - 120f * s));
            if (local.Contains(Point.Round(at))) EditorForm.SizeBadge(g, dim, at, s);
        }

        // crosshair + magnifier always show while the mouse is on this screen
        if (!sb.Contains(Cursor)) return;
        var cursorLocal = new Point(Cursor.X - sb.X, Cursor.Y - sb.Y);

        using (var dash = new Pen(Color.FromArgb(70, 255, 255, 255), 1f))
        {
            g.SmoothingMode = SmoothingMode.None;
            g.DrawLine(dash, 0, cursorLocal.Y, sb.Width, cursorLocal.Y);
            g.DrawLine(dash, cursorLocal.X, 0, cursorLocal.X, sb.Height);
            g.SmoothingMode = SmoothingMode.AntiAlias;
        }

        // The hint is hidden as soon as a button is pressed, not only once a drag starts.
        if (!Dragging && !_down) DrawHint(g, sb, cursorLocal, s, Mode);

        DrawMagnifier(g, sb, cursorLocal, s);
    }

    /// <summary>The "hold to select" guide shown while nothing is being dragged.</summary>
    static void DrawHint(Graphics g, Rectangle sb, Point c, float s, CaptureMode mode)
    {
        var bold = Theme.Font(13 * s, true);
        var lite = Theme.Font(13 * s, false);

        // tokens: text (dim or bright) or keycap (boxed)
        var tokens = (mode switch
        {
            CaptureMode.Clipboard => new (string text, bool strong, bool key)[] { ("Copy to clipboard", true, false), ("   ·   ", false, false) },
            CaptureMode.Record => new (string text, bool strong, bool key)[] { ("Record", true, false), ("   ·   ", false, false) },
            _ => Array.Empty<(string text, bool strong, bool key)>(),
        }).Concat(new (string text, bool strong, bool key)[]
        {
            ("Drag", true, false), (" to select an area", false, false), ("   ·   ", false, false),
            ("Click", true, false), (" a window", false, false), ("   ·   ", false, false),
            ("Esc", false, true), (" to cancel", false, false),
        }).ToArray();

        float textW = 0;
        // Width is summed from the same measures the drawing loop advances by, so the bar fits the
        // tokens.
        foreach (var t in tokens) textW += t.key ? Theme.Keycap(g, t.text, 0, 0, s, true) : Theme.TextWidth(g, t.text, t.strong ? bold : lite);
        float h = 40 * s, padX = 18 * s;
        // The bar sits 32·s from the top unless the cursor is within 140·s of the top, in which
        // case it moves to the bottom.
        float y = c.Y < 140 * s ? sb.Height - h - 36 * s : 32f * s;
        var bar = new RectangleF((sb.Width - textW) / 2 - padX, y, textW + padX * 2, h);

        Theme.Shadow(g, bar, h / 2, 16 * s, 160);
        using (var path = Gfx.RoundRect(bar, h / 2))
        {
            using (var bg = new SolidBrush(Color.FromArgb(240, Theme.Tooltip))) g.FillPath(bg, path);
            using (var edge = new Pen(Color.FromArgb(40, 255, 255, 255), 1f)) g.DrawPath(edge, path);
        }

        float x = bar.X + padX, cy = bar.Y + h / 2;
        using var bright = new SolidBrush(Theme.TooltipText);
        using var dim = new SolidBrush(Theme.TooltipDim);
        foreach (var t in tokens)
        {
            if (t.key) x += Theme.Keycap(g, t.text, x, cy, s, false);
            else
            {
                var f = t.strong ? bold : lite;
                float w = Theme.TextWidth(g, t.text, f);
                // The 2-pixel slack only widens the layout box; x advances by the measured width
                // alone.
                g.DrawString(t.text, f, t.strong ? bright : dim, new RectangleF(x, bar.Y, w + 2, h), Theme.CenterLeft);
                x += w;
            }
        }
    }

    void DrawMagnifier(Graphics g, Rectangle sb, Point c, float s)
    {
        // With an odd grid, cell grid/2 (7) is exactly the cursor pixel.
        const int grid = 15;
        float size = 136 * s;
        float offset = 28 * s;
        float pillRoom = 38 * s;
        RectangleF loupe = new(c.X + offset, c.Y + offset, size, size);
        // The loupe goes down-right of the cursor, flipping left at the right edge and up, with
        // room for the pill, near the bottom edge.
        if (loupe.Right > sb.Width) loupe.X = c.X - offset - size;
        if (loupe.Bottom + pillRoom > sb.Height) loupe.Y = c.Y - offset - size - pillRoom;

        Theme.Shadow(g, loupe, size / 2, 14 * s, 160);
        using (var clip = new GraphicsPath())
        {
            clip.AddEllipse(loupe);
            var state = g.Save();
            g.SetClip(clip);
            g.FillRectangle(Brushes.Black, loupe);
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            // source: the true (un-shaded) frame
            var srcRect = new RectangleF(Cursor.X - _vs.X - grid / 2, Cursor.Y - _vs.Y - grid / 2, grid, grid);
            g.DrawImage(_full, loupe, srcRect, GraphicsUnit.Pixel);
            g.PixelOffsetMode = PixelOffsetMode.Default;
            // grid
            float cellPx = size / grid;
            using (var pen = new Pen(Color.FromArgb(26, 255, 255, 255), 1f))
                for (int i = 1; i < grid; i++)
                {
                    g.DrawLine(pen, loupe.X + i * cellPx, loupe.Y, loupe.X + i * cellPx, loupe.Bottom);
                    g.DrawLine(pen, loupe.X, loupe.Y + i * cellPx, loupe.Right, loupe.Y + i * cellPx);
                }
            // target pixel
            var target = new RectangleF(loupe.X + (grid / 2) * cellPx, loupe.Y + (grid / 2) * cellPx, cellPx, cellPx);
            // A black outline under a white one keeps the target cell visible on any colour.
            using (var pen = new Pen(Color.Black, 3f * s)) g.DrawRectangle(pen, target.X, target.Y, target.Width, target.Height);
            using (var pen = new Pen(Color.White, 1.5f * s)) g.DrawRectangle(pen, target.X, target.Y, target.Width, target.Height);
            // Restores the clip and rendering modes set for the loupe before the ring and pill are
            // drawn.
            g.Restore(state);
        }
        using (var pen = new Pen(Color.White, 3f * s)) g.DrawEllipse(pen, loupe);
        using (var pen = new Pen(Color.FromArgb(90, 0, 0, 0), 1f)) g.DrawEllipse(pen, RectangleF.Inflate(loupe, 2 * s, 2 * s));

        // colour pill under the loupe: swatch, hex and coordinates
        int px = Cursor.X - _vs.X, py = Cursor.Y - _vs.Y;
        // Out-of-range positions show black instead of calling GetPixel.
        Color col = px >= 0 && py >= 0 && px < _full.Width && py < _full.Height ? _full.GetPixel(px, py) : Color.Black;
        // Alpha is dropped; only red, green and blue appear.
        string hex = $"#{col.R:X2}{col.G:X2}{col.B:X2}";
        // Coordinates are bitmap positions relative to the virtual screen's top-left corner, not
        // raw screen coordinates.
        string coords = $"{px}, {py}";

        var fBold = Theme.Font(12 * s, true);
        var fLite = Theme.Font(12 * s, false);
        float sw = 12 * s, gap = 8 * s, padX = 12 * s;
        // The sum mirrors the advances made while drawing: swatch, gap, hex, 10·s spacing,
        // coordinates and both paddings.
        float pillW = sw + gap + Theme.TextWidth(g, hex, fBold) + 10 * s + Theme.TextWidth(g, coords, fLite) + padX * 2;
        float h = 26 * s;
        var pill = new RectangleF(loupe.X + size / 2 - pillW / 2, loupe.Bottom + 10 * s, pillW, h);

        Theme.Shadow(g, pill, h / 2, 8 * s, 120);
        using (var path = Gfx.RoundRect(pill, h / 2))
        using (var bg = new SolidBrush(Color.FromArgb(240, Theme.Tooltip))) g.FillPath(bg, path);

        float x = pill.X + padX;
        float cy = pill.Y + h / 2;
        using (var swatchBrush = new SolidBrush(col)) g.FillEllipse(swatchBrush, x, cy - sw / 2, sw, sw);
        using (var edge = new Pen(Color.FromArgb(120, 255, 255, 255), 1f)) g.DrawEllipse(edge, x, cy - sw / 2, sw, sw);
        x += sw + gap;
        using (var bright = new SolidBrush(Theme.TooltipText))
        using (var dim = new SolidBrush(Theme.TooltipDim))
        {
            g.DrawString(hex, fBold, bright, new RectangleF(x, pill.Y, 200 * s, h), Theme.CenterLeft);
            x += Theme.TextWidth(g, hex, fBold) + 10 * s;
            g.DrawString(coords, fLite, dim, new RectangleF(x, pill.Y, 200 * s, h), Theme.CenterLeft);
        }
    }
}

/// <summary>One fullscreen window per monitor, sharing the frozen frame.</summary>
sealed class OverlayForm : Form
{
    readonly CaptureSession _session;
    public readonly Rectangle ScreenBounds;
    public readonly Bitmap Clear;     // the frozen frame, pixel-for-pixel
    public readonly Bitmap Dimmed;    // the same frame under a dark shade

    public OverlayForm(CaptureSession session, Rectangle bounds)
    {
        _session = session;
        ScreenBounds = bounds;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // No automatic scaling, so Bounds stays the monitor's pixel rectangle.
        AutoScaleMode = AutoScaleMode.None;
        Bounds = bounds;
        TopMost = true;
        ShowInTaskbar = false;
        KeyPreview = true;
        Cursor = Cursors.Cross;
        Text = "SnapMark capture";
        // Painting goes only through OnPaint into an off-screen buffer.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);

        // Each form keeps its own premultiplied crop of its monitor, drawn with SourceCopy in
        // Render.
        Clear = session.CropVirtual(bounds, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

        // The dimmed copy is the clear crop copied exactly, then covered by a near-black fill at
        // alpha 150.
        Dimmed = new Bitmap(Clear.Width, Clear.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(Dimmed);
        g.CompositingMode = CompositingMode.SourceCopy;
        g.DrawImage(Clear, new Rectangle(0, 0, Clear.Width, Clear.Height), 0, 0, Clear.Width, Clear.Height, GraphicsUnit.Pixel);
        g.CompositingMode = CompositingMode.SourceOver;
        using (var shade = new SolidBrush(Color.FromArgb(150, 8, 10, 18)))
            g.FillRectangle(shade, 0, 0, Clear.Width, Clear.Height);
    }

    protected override void OnShown(EventArgs e)
    {
        // Force exact placement once the window is shown.
        Bounds = ScreenBounds;
        base.OnShown(e);
    }

    /// <summary>
    /// Example: a monitor at (1920, 0) and a form-local point (10, 20) give virtual point (1930,
    /// 20).
    /// </summary>
    Point ToVirtual(Point p) => new(p.X + ScreenBounds.X, p.Y + ScreenBounds.Y);

    protected override void OnPaintBackground(PaintEventArgs e) { /* everything is repainted anyway */ }

    protected override void OnPaint(PaintEventArgs e) => _session.Render(e.Graphics, this);

    /// <summary>
    /// All three handlers map through this form's own bounds, so a point outside its client area
    /// still converts correctly.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) => _session.PointerDown(ToVirtual(e.Location), e.Button);
    protected override void OnMouseMove(MouseEventArgs e) => _session.PointerMove(ToVirtual(e.Location));
    protected override void OnMouseUp(MouseEventArgs e) => _session.PointerUp(ToVirtual(e.Location), e.Button);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // KeyPreview is on, so the form sees these keys before any child control would.
        if (e.KeyCode == Keys.Escape) _session.Cancel();
        else if (e.KeyCode == Keys.Enter) _session.ConfirmHover();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Each form owns its two bitmaps; the shared frame is disposed by the session's
            // teardown.
            Clear.Dispose();
            Dimmed.Dispose();
        }
        base.Dispose(disposing);
    }
}
