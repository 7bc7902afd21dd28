/*
 * Runs either an install or an uninstall in a fixed-size window with one primary button, a
 * secondary link and, in install mode, a start-at-login switch. All three are UiItem entries on
 * one Surface, which calls DoLayout to place them and PaintBack to draw the logo, text, version
 * line and any error behind them. A three-step state (Ready, Working, Done) drives labels, layout
 * and painting. OnPrimary moves the state forward, runs the Installer work on a thread-pool task,
 * and animates a timer-driven spinner while it waits. Theme changes are marshalled onto the UI
 * thread and repaint the window.
 */
using System.Drawing.Drawing2D;

namespace SnapMark;

internal sealed class InstallerForm : Form
{
    public enum Mode { Install, Uninstall }
    private enum State { Ready, Working, Done }

    private readonly Mode _mode;
    private State _state;
    private string? _error;
    /// <summary>
    /// Set true only when the install-mode link is clicked while Ready, which also closes the form.
    /// </summary>
    public bool RunPortable { get; private set; }

    /// <summary>
    /// Read once at construction. Null means there is no installed copy. Otherwise, comparing it
    /// with Installer.Version chooses between Reinstall wording and Update wording.
    /// </summary>
    private readonly string? _installed = Installer.InstalledVersion;
    /// <summary>
    /// Defaults to on. When installing over an existing copy, the constructor replaces it with the
    /// current setting.
    /// </summary>
    private bool _startAtLogin = true;
    private readonly Surface _s;
    private readonly UiItem _primary, _secondary, _toggle;
    /// <summary>
    /// A 16 ms interval gives about 60 ticks a second. At 9 degrees per tick, one full turn takes
    /// 40 ticks, about 0.64 s.
    /// </summary>
    private readonly System.Windows.Forms.Timer _spin = new() { Interval = 16 };
    private float _spinAngle;
    /// <summary>
    /// Cached rendering of the app icon. PaintBack rebuilds it when the logo's pixel size changes,
    /// and Dispose releases it.
    /// </summary>
    private Bitmap? _logo;

    public InstallerForm(Mode mode)
    {
        _mode = mode;
        if (mode == Mode.Install && _installed is not null) _startAtLogin = Installer.StartAtLoginEnabled;

        Text = mode == Mode.Install ? "Install SnapMark" : "Uninstall SnapMark";
        Icon = AppIcon.Get();
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = MinimizeBox = false;
        // Manual placement because OnLoad centers the window itself. Automatic scaling is off
        // because every size is multiplied by S by hand.
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Bg;

        _s = new Surface { Dock = DockStyle.Fill, Name = "installer" };
        Controls.Add(_s);
        _s.PaintBack = PaintBack;
        _s.LayoutItems += (_, _) => DoLayout();
        _s.ShowTip = _ => { };
        _s.HideTip = () => { };

        _primary = new UiItem
        {
            Click = OnPrimary,
            Paint = (g, it) => PaintPrimary(g, it)
        };
        _secondary = new UiItem { Click = OnSecondary, Paint = (g, it) => PaintLink(g, it) };
        _toggle = new UiItem
        {
            Click = () => { _startAtLogin = !_startAtLogin; _s.Kick(); _s.Invalidate(); },
            Paint = PaintToggle
        };
        _s.Items.AddRange(new[] { _primary, _secondary, _toggle });

        _spin.Tick += (_, _) => { _spinAngle = (_spinAngle + 9f) % 360f; _s.Invalidate(); };
        Theme.Changed += OnThemeChanged;
    }

    /// <summary>
    /// DPI scale factor: 1.0 at 96 DPI and 1.5 at 144 DPI. Every pixel constant in layout and
    /// painting is multiplied by it.
    /// </summary>
    private float S => this.DeviceDpi / 96f;

    /// <summary>
    /// Versions are compared as strings for equality, so any difference, older or newer, gives the
    /// update label. For example, installed "1.2" with this file at "1.3" reads "Update to 1.3".
    /// </summary>
    private string PrimaryText => _state switch
    {
        State.Working => _mode == Mode.Install ? "Installing…" : "Removing…",
        State.Done => "Done",
        _ => _mode == Mode.Uninstall ? "Uninstall"
           : _installed is null ? "Install"
           : _installed == Installer.Version ? "Reinstall"
           : "Update to " + Installer.Version
    };

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Styling the title bar needs a window handle, so it runs here and not in the constructor.
        Theme.StyleTitleBar(Handle, Theme.Bg);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The client area is 540×520 for install and 540×400 for uninstall at 96 DPI, and 810×780
        // for install at 144 DPI.
        ClientSize = new Size((int)(540 * S), _mode == Mode.Install ? (int)(520 * S) : (int)(400 * S));
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Centers the outer window on the working area of the monitor under the mouse cursor,
        // using the size just set.
        Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
        // Lays the items out again at the final size.
        _s.Relayout();
    }

    private void OnThemeChanged()
    {
        if (IsDisposed) return;
        // Re-posts itself onto the UI thread. The posted call repeats the IsDisposed check in case
        // the form closed in the meantime.
        if (InvokeRequired) { BeginInvoke(new Action(OnThemeChanged)); return; }
        BackColor = Theme.Bg;
        if (IsHandleCreated) Theme.StyleTitleBar(Handle, Theme.Bg);
        _s.Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Theme.Changed is reached through the type, so unsubscribing stops the event from
            // calling into, and keeping a reference to, the disposed form.
            Theme.Changed -= OnThemeChanged;
            _spin.Dispose();
            _logo?.Dispose();
        }
        base.Dispose(disposing);
    }

    // --- Actions ---------------------------------------------------------------

    private async void OnPrimary()
    {
        // Clicks during work are ignored. Once Done, the button reads "Done" and closes the form.
        if (_state == State.Working) return;
        if (_state == State.Done) { Close(); return; }

        _error = null;
        _state = State.Working;
        _spin.Start();
        // The relayout hides the link, and also hides the switch if the state is Done. It also
        // lets the button redraw with its working label.
        _s.Relayout();

        // The switch stays clickable while Working. This copy pins the value that is sent to the
        // background task.
        bool startAtLogin = _startAtLogin;
        try
        {
            if (_mode == Mode.Install)
            {
                await Task.Run(() => Installer.Install(startAtLogin));
                // Runs back on the UI thread after the await. It is reached only if Install did
                // not throw, and any exception it throws is reported the same way.
                Installer.LaunchInstalled();
            }
            else
            {
                await Task.Run(Installer.Uninstall);
            }
            _state = State.Done;
        }
        catch (Exception ex)
        {
            // Any failure returns the state to Ready. The message is painted above the primary
            // button, so the user can retry.
            _error = ex.Message;
            _state = State.Ready;
        }
        // Runs after both success and failure.
        _spin.Stop();
        _s.Relayout();
    }

    private void OnSecondary()
    {
        if (_state == State.Working) return;
        // In uninstall mode, and after Done, the link simply closes the form without choosing
        // portable mode.
        if (_mode == Mode.Install && _state == State.Ready) RunPortable = true;
        Close();
    }

    private void DoLayout()
    {
        // Everything is anchored to the bottom edge. At s = 1 and h = 520, the switch spans y
        // 314–374, the button 400–446 and the link 458–490.
        float s = S, w = _s.Width, h = _s.Height;
        float bw = 260 * s, bh = 46 * s;
        bool showToggle = _mode == Mode.Install && _state != State.Done;
        _toggle.Visible = showToggle;
        _toggle.Bounds = new RectangleF(36 * s, h - 206 * s, w - 72 * s, 60 * s);

        _primary.Bounds = new RectangleF((w - bw) / 2, h - 120 * s, bw, bh);

        string? sec = SecondaryText;
        _secondary.Visible = sec is not null;
        // The width is measured with the same bold 13-point font that PaintLink uses, plus 24 px
        // of padding. A hidden link gets zero width.
        float secW = sec is null ? 0 : TextRenderer.MeasureText(sec, Theme.Font(13 * s, true)).Width + 24 * s;
        _secondary.Bounds = new RectangleF((w - secW) / 2, h - 62 * s, secW, 32 * s);
    }

    /// <summary>
    /// Null hides the link in DoLayout.
    /// </summary>
    private string? SecondaryText => _state switch
    {
        State.Working => null,
        State.Done => null,
        _ => _mode == Mode.Install ? "Run without installing" : "Cancel"
    };

    // --- Painting --------------------------------------------------------------

    private void PaintBack(Graphics g)
    {
        float s = S, w = _s.Width;
        g.Clear(Theme.Bg);

        // soft glow behind the logo
        using (var path = new GraphicsPath())
        {
            // The ellipse starts 120 px above the top edge, so only its lower part shows. The
            // gradient fades from a translucent accent (22% in dark mode, 12% in light) to fully
            // transparent background.
            var glow = new RectangleF(w / 2 - 170 * s, -120 * s, 340 * s, 300 * s);
            path.AddEllipse(glow);
            using var brush = new PathGradientBrush(path)
            {
                CenterColor = Theme.A(Theme.Accent2, Theme.IsDark ? 0.22f : 0.12f),
                SurroundColors = new[] { Color.FromArgb(0, Theme.Bg) }
            };
            g.FillPath(brush, path);
        }

        float logoSize = 84 * s, top = 44 * s;
        var logoRect = new RectangleF((w - logoSize) / 2, top, logoSize, logoSize);

        bool done = _state == State.Done;
        // On completion, the logo is replaced by a check badge: green after an install, faint
        // after an uninstall.
        if (done)
        {
            // check badge
            Theme.Shadow(g, logoRect, logoSize / 2, 14 * s, 90);
            using (var br = new SolidBrush(_mode == Mode.Install ? Theme.Good : Theme.TextFaint))
                g.FillEllipse(br, logoRect);
            Icons.Draw(g, Ico.Check, RectangleF.Inflate(logoRect, -20 * s, -20 * s), Color.White, 2.6f);
        }
        else
        {
            int size = (int)logoSize;
            // The bitmap is rebuilt only when it is missing or its size no longer matches, for
            // example after a DPI change.
            if (_logo is null || _logo.Width != size)
            {
                _logo?.Dispose();
                _logo = AppIcon.Draw(size);
            }
            Theme.Shadow(g, logoRect, 18 * s, 16 * s, 110);
            g.DrawImage(_logo, logoRect);
        }

        string heading, body;
        if (_mode == Mode.Install)
        {
            heading = done ? "You're all set" : "SnapMark";
            body = done
                ? "SnapMark is running in your system tray.\n" + CaptureHint()
                : "Capture any part of your screen, mark it up,\nand paste it anywhere.";
        }
        else
        {
            heading = done ? "SnapMark was removed" : "Uninstall SnapMark?";
            body = done ? "Thanks for using it."
                        : "Your captures in Pictures\\SnapMark and your\nsettings are kept.";
        }

        using (var b = new SolidBrush(Theme.Text))
            g.DrawString(heading, Theme.Font(26 * s, true), b,
                new RectangleF(0, top + logoSize + 18 * s, w, 40 * s), Theme.Center);
        using (var b = new SolidBrush(Theme.TextDim))
        using (var fmt = new StringFormat(Theme.Center) { FormatFlags = 0 })
            g.DrawString(body, Theme.Font(14 * s, false), b,
                new RectangleF(24 * s, top + logoSize + 62 * s, w - 48 * s, 50 * s),
                fmt);

        if (_mode == Mode.Install && !done)
        {
            // For example, "Version 1.3", "Version 1.3 is already installed", or "Installed: 1.2 →
            // This file: 1.3".
            string version = _installed is null ? "Version " + Installer.Version
                : _installed == Installer.Version ? "Version " + Installer.Version + " is already installed"
                : "Installed: " + _installed + "   →   This file: " + Installer.Version;
            using (var b = new SolidBrush(Theme.TextFaint))
                g.DrawString(version, Theme.Font(12 * s, false), b, new RectangleF(0, top + logoSize + 116 * s, w, 20 * s), Theme.Center);

            var points = new[] { (Ico.Camera, "Capture"), (Ico.Pen, "Mark up"), (Ico.Copy, "Paste anywhere") };
            float sy = top + logoSize + 150 * s;
            // Three 140 px columns centered as a block. At w = 540 they start at x = 60.
            float colW = 140 * s, start = (w - colW * 3) / 2;
            for (int i = 0; i < 3; i++)
            {
                var r = new RectangleF(start + i * colW, sy, colW, 30 * s);
                float isz = 18 * s, gapw = 8 * s;
                Font f = Theme.Font(13 * s, true);
                float tw = Theme.TextWidth(g, points[i].Item2, f);
                // The icon, the gap and the text are centered together as one group within each
                // column.
                float ix = r.X + (r.Width - isz - gapw - tw) / 2;
                Icons.Draw(g, points[i].Item1, new RectangleF(ix, r.Y + (r.Height - isz) / 2, isz, isz), Theme.AccentText, 1.75f);
                using (var b = new SolidBrush(Theme.TextDim))
                    g.DrawString(points[i].Item2, f, b, new RectangleF(ix + isz + gapw, r.Y, tw + 4 * s, r.Height), Theme.CenterLeft);
            }
        }

        // Positioned from _primary.Bounds, so it relies on DoLayout having run. It is shown while
        // the state is Ready.
        if (_error is not null)
        {
            using var b = new SolidBrush(Danger);
            g.DrawString(_error, Theme.Font(12.5f * s, false), b,
                new RectangleF(24 * s, _primary.Bounds.Y - 34 * s, w - 48 * s, 28 * s), Theme.Center);
        }
    }

    private static string CaptureHint()
    {
        // Uses the first non-null hotkey, shown through its string form.
        var hotkey = AppSettings.Load().Hotkeys.FirstOrDefault(h => h is not null);
        return hotkey is null
            ? "Click the tray icon to capture."
            : $"Press {hotkey} or click the tray icon to capture.";
    }

    private static readonly Color Danger = Color.FromArgb(229, 72, 77);

    /// <summary>
    /// Draws the rounded card, the timer icon and the label, then the switch. The label stops 130
    /// px short of the right edge to leave room for the switch.
    /// </summary>
    private void PaintToggle(Graphics g, UiItem it)
    {
        float s = S;
        var r = it.Bounds;

        using (var path = Gfx.RoundRect(r, 14 * s))
        {
            using var fill = new SolidBrush(Theme.Surface);
            using var pen = new Pen(Theme.Lerp(Theme.Border, Theme.TextFaint, it.Hover * 0.5f), 1f);
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }

        // icon + label
        float iconSize = 20 * s;
        Icons.Draw(g, Ico.Timer, new RectangleF(r.X + 18 * s, r.Y + (r.Height - iconSize) / 2, iconSize, iconSize), Theme.TextDim, 1.75f);
        using (var b = new SolidBrush(Theme.Text))
            g.DrawString("Start SnapMark when I sign in", Theme.Font(14 * s, true), b,
                new RectangleF(r.X + 50 * s, r.Y, r.Width - 130 * s, r.Height), Theme.CenterLeft);

        // switch track
        float tw = 46 * s, th = 26 * s;
        var track = new RectangleF(r.Right - 18 * s - tw, r.Y + (r.Height - th) / 2, tw, th);
        using (var path = Gfx.RoundRect(track, th / 2))
        {
            if (_startAtLogin)
            {
                using var fill = Theme.AccentBrush(track);
                g.FillPath(fill, path);
            }
            else
            {
                using var fill = new SolidBrush(Theme.SurfaceHi);
                using var pen = new Pen(Theme.Border, 1f);
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            }
        }
        // With a 26 px track and a 3 px inset, the knob is 20 px across. It sits at the right end
        // when on and the left end when off.
        float dotSize = th - 6 * s;
        float dotX = _startAtLogin ? track.Right - 3 * s - dotSize : track.X + 3 * s;
        var dot = new RectangleF(dotX, track.Y + 3 * s, dotSize, dotSize);
        Theme.Shadow(g, dot, dotSize / 2, 3 * s, 60);
        // The knob is white when on or in dark theme, and faint otherwise.
        using (var b = new SolidBrush(_startAtLogin || Theme.IsDark ? Color.White : Theme.TextFaint))
            g.FillEllipse(b, dot);
    }

    private void PaintPrimary(Graphics g, UiItem it)
    {
        float s = S;
        var r = it.Bounds;
        // While pressed, the hover lightening is dropped so the button looks darker.
        bool down = _s.Pressed == it;
        // The red fill appears only on the uninstall prompt. Working and Done use the accent fill.
        bool danger = _mode == Mode.Uninstall && _state == State.Ready;

        using var path = Gfx.RoundRect(r, 12 * s);
        Theme.Shadow(g, r, 12 * s, (8 + 6 * it.Hover) * s, 80);
        if (danger)
        {
            using var fill = new SolidBrush(Theme.Lerp(Danger, Color.White, down ? 0f : it.Hover * 0.1f));
            g.FillPath(fill, path);
        }
        else
        {
            using var fill = Theme.AccentBrush(r, down ? 0f : it.Hover * 0.12f);
            g.FillPath(fill, path);
        }
        using (var pen = new Pen(Color.FromArgb(45, 255, 255, 255), 1f))
            g.DrawPath(pen, path);

        var f = Theme.Font(15 * s, true);
        string text = PrimaryText;
        if (_state == State.Working)
        {
            float textW = Theme.TextWidth(g, text, f);
            float spinnerSize = 18 * s;
            // The spinner, a 10 px gap and the text are centered together. The arc spans 270
            // degrees and starts at _spinAngle, so it rotates as the timer advances.
            float x = r.X + (r.Width - textW - spinnerSize - 10 * s) / 2;
            using var pen = new Pen(Color.White, 2.4f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(pen, x, r.Y + (r.Height - spinnerSize) / 2, spinnerSize, spinnerSize, _spinAngle, 270f);
            g.DrawString(text, f, Brushes.White,
                new RectangleF(x + spinnerSize + 10 * s, r.Y, textW + 4 * s, r.Height), Theme.CenterLeft);
        }
        else
        {
            g.DrawString(text, f, Brushes.White, r, Theme.Center);
        }
    }

    private void PaintLink(Graphics g, UiItem it)
    {
        float s = S;
        var r = it.Bounds;
        // Skips the background until hover is visible. Hover also blends the text from dim to full
        // color.
        if (it.Hover > 0.01f)
        {
            using var path = Gfx.RoundRect(r, 8 * s);
            using var fill = new SolidBrush(Theme.A(Theme.SurfaceHi, it.Hover));
            g.FillPath(fill, path);
        }
        using var b = new SolidBrush(Theme.Lerp(Theme.TextDim, Theme.Text, it.Hover));
        // SecondaryText is null in Working and Done, when the link is hidden.
        g.DrawString(SecondaryText ?? "", Theme.Font(13 * s, true), b, r, Theme.Center);
    }
    /// <summary>
    /// OnPrimary is async void, so this returns at the first await. Completion shows up later
    /// through TestIsDone or TestError.
    /// </summary>
    internal void TestClickPrimary() => OnPrimary();
    internal bool TestIsDone => _state == State.Done;
    internal string? TestError => _error;
    internal void TestSetStartAtLogin(bool on) { _startAtLogin = on; _s.Invalidate(); }
}
