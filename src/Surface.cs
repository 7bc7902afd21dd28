namespace SnapMark;

/// <summary>
/// A custom-painted, double-buffered area holding <see cref="UiItem"/> buttons: it paints the
/// owner's layers and the items, tracks hover, press and tips, and passes presses that start on
/// no item to the owner (the editor draws through them).
/// </summary>
internal sealed class Surface : Control
{
    const int TipDelayMs = 550;

    readonly System.Windows.Forms.Timer _timer = new() { Interval = 16 };
    Bitmap? _buffer;
    Cursor _surfaceCursor = Cursors.Default;
    /// <summary>True from a press that started on no item until its release.</summary>
    bool _surfacePress;
    DateTime _hotSince;
    /// <summary>Set by a press, so the tip of the item under the pointer stays away until it is left.</summary>
    bool _tipBlocked;

    public Surface()
    {
        // Buffered by hand in OnPaint: Mono's own double buffering leaves the last frame of an
        // animation off the screen until something else paints.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>The buttons, painted in order; the last one under the pointer wins.</summary>
    public List<UiItem> Items { get; } = new();

    /// <summary>Painting layers, in order: PaintBack, PaintChrome, the items, PaintTop.</summary>
    public Action<Graphics>? PaintBack, PaintChrome, PaintTop;

    /// <summary>Raised on resize and by <see cref="Relayout"/>: the owner places the items.</summary>
    public event EventHandler? LayoutItems;

    /// <summary>Called on each animation tick; the timer keeps running while it returns true.</summary>
    public Func<bool>? Animate;

    /// <summary>Called when an item's tip is due, and when it goes away.</summary>
    public Action<UiItem>? ShowTip;
    public Action? HideTip;

    /// <summary>A press that starts on no item, the moves and release after it, and every move made without a press.</summary>
    public event MouseEventHandler? SurfaceDown, SurfaceMove, SurfaceUp;

    /// <summary>The item under the pointer, if any.</summary>
    public UiItem? Hot { get; private set; }

    /// <summary>The item the button went down on, until release.</summary>
    public UiItem? Pressed { get; private set; }

    /// <summary>The item whose tip is showing.</summary>
    public UiItem? TipItem { get; private set; }

    /// <summary>The scale from 96 DPI.</summary>
    public float S => this.DeviceDpi / 96f;

    /// <summary>The cursor shown where no item is under the pointer.</summary>
    public Cursor SurfaceCursor
    {
        get => _surfaceCursor;
        set
        {
            _surfaceCursor = value;
            if (Hot == null && !_surfacePress) Cursor = value;
        }
    }

    /// <summary>Lays the items out again and repaints.</summary>
    public void Relayout()
    {
        LayoutItems?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    /// <summary>Drops the current press without a click (a drag that swallowed the release).</summary>
    public void ResetPress()
    {
        Pressed = null;
        _surfacePress = false;
        Invalidate();
    }

    /// <summary>Starts the animation timer; it stops by itself once nothing moves.</summary>
    public void Kick()
    {
        if (!_timer.Enabled && !IsDisposed) _timer.Start();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutItems?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
        if (_buffer == null || _buffer.Width != w || _buffer.Height != h)
        {
            _buffer?.Dispose();
            _buffer = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        }
        using (var g = Graphics.FromImage(_buffer))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // PaintBack covers everything; without it the back colour does.
            if (PaintBack == null) g.Clear(BackColor);
            PaintBack?.Invoke(g);
            PaintChrome?.Invoke(g);
            // By index: a painter may change an item's state, never the list.
            for (int i = 0; i < Items.Count; i++)
                if (Items[i].Visible) Items[i].Paint?.Invoke(g, Items[i]);
            PaintTop?.Invoke(g);
        }
        e.Graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        e.Graphics.DrawImageUnscaled(_buffer, 0, 0);
    }

    UiItem? HitTest(Point p)
    {
        for (int i = Items.Count - 1; i >= 0; i--)
            if (Items[i].Visible && Items[i].Bounds.Contains(p)) return Items[i];
        return null;
    }

    void SetHot(UiItem? it)
    {
        if (it == Hot) return;
        Hot = it;
        _hotSince = DateTime.Now;
        _tipBlocked = false;
        if (TipItem != null && TipItem != it) ClearTip();
        Cursor = it == null ? _surfaceCursor : it.Enabled ? Cursors.Hand : Cursors.Default;
        Kick();
    }

    void ClearTip()
    {
        if (TipItem == null) return;
        TipItem = null;
        HideTip?.Invoke();
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_surfacePress) { SurfaceMove?.Invoke(this, e); return; }
        if (Pressed != null) return;
        SetHot(HitTest(e.Location));
        SurfaceMove?.Invoke(this, e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        ClearTip();
        var it = HitTest(e.Location);
        SetHot(it);
        _tipBlocked = true;
        if (it == null)
        {
            _surfacePress = true;
            SurfaceDown?.Invoke(this, e);
            return;
        }
        // A disabled item takes the press but shows and does nothing.
        if (!it.Enabled) return;
        Pressed = it;
        Invalidate();
        it.Down?.Invoke(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_surfacePress)
        {
            _surfacePress = false;
            SurfaceUp?.Invoke(this, e);
            SetHot(HitTest(e.Location));
            return;
        }
        var it = Pressed;
        if (it == null) return;
        Pressed = null;
        Invalidate();
        var over = HitTest(e.Location);
        if (over == it && it.Enabled && e.Button == MouseButtons.Left) it.Click?.Invoke();
        // The click may have moved or hidden items.
        if (!IsDisposed) SetHot(HitTest(PointToClient(MousePosition)));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (Pressed == null && !_surfacePress) SetHot(null);
    }

    /// <summary>One animation step: eases hover amounts, runs Animate, shows a due tip.</summary>
    void Tick()
    {
        bool busy = false;
        foreach (var it in Items)
        {
            float target = it == Hot && it.Enabled ? 1f : 0f;
            if (it.Hover == target) continue;
            // 30% of the remaining distance per tick: about 150 ms to settle.
            it.Hover += (target - it.Hover) * 0.3f;
            if (Math.Abs(target - it.Hover) < 0.02f) it.Hover = target;
            busy = true;
        }
        if (Animate?.Invoke() == true) busy = true;

        bool tipPending = Hot is { Tip: not null } && TipItem != Hot && !_tipBlocked && Pressed == null && !_surfacePress;
        if (tipPending && (DateTime.Now - _hotSince).TotalMilliseconds >= TipDelayMs)
        {
            TipItem = Hot;
            ShowTip?.Invoke(Hot!);
            tipPending = false;
            busy = true;
        }

        if (busy) Invalidate();
        else if (!tipPending) _timer.Stop();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _buffer?.Dispose();
        }
        base.Dispose(disposing);
    }
}
