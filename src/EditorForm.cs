using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms.VisualStyles;
using Drawing2D = System.Drawing.Drawing2D;

namespace SnapMark;

/// The editor window — everything drawn by us: a title bar, a floating tool
/// rail on the left, a floating pill with colors and sizes at the bottom, and
/// a workspace on the dotted backdrop. The image is drawn at its real pixel
/// size (100% = 1 image pixel per screen pixel).
///
/// The form is composed of two custom-painted surfaces: <see cref="_header"/>
/// across the top and <see cref="_view"/> for the canvas and its floating panels.
///
/// Annotations are separate objects kept in image coordinates until Flatten()
/// burns them into a copy of the base image when saving, copying or dragging.
internal sealed class EditorForm : Form
{
    // ---------------------------------------------------------------- document
    private Bitmap _base;
    /// <summary>
    /// Drawing order is list order, and HitTest walks it from the end, so the most recently added
    /// annotation wins a click where shapes overlap. Restore replaces the whole list with a
    /// snapshot's list.
    /// </summary>
    private List<Annot> _annots = [];
    /// <summary>
    /// The annotation that gets the dashed box and handles and that Delete, nudges, colour changes
    /// and width changes act on. Restore and ApplyCrop set it to null because the restored or
    /// shifted list no longer matches what was selected.
    /// </summary>
    private Annot? _selected;
    /// <summary>
    /// The shape being dragged out. It is painted on top of _annots but joins the list only if
    /// PointerUp judges it large enough.
    /// </summary>
    private Annot? _draft;
    /// <summary>
    /// Undo history, newest last, capped at 100 entries by PushUndo.
    /// </summary>
    private readonly List<Snapshot> _undo = [];
    /// <summary>
    /// Redo history, newest last. PushUndo clears it, so any new edit discards what could have been
    /// redone.
    /// </summary>
    private readonly List<Snapshot> _redo = [];

    // ---------------------------------------------------------------- tools
    private Tool _tool = Tool.Arrow;
    /// <summary>
    /// Tool to go back to once a crop is applied or Escape leaves crop mode. SetTool records Arrow
    /// instead of Select here.
    /// </summary>
    private Tool _toolBeforeCrop = Tool.Arrow;
    /// <summary>
    /// Fallback colour for any tool that has no entry in _toolColor.
    /// </summary>
    private static readonly Color DefaultColor = Color.FromArgb(0xFF, 0x3B, 0x30); // apple red
    /// <summary>
    /// Each entry becomes one swatch in the bottom bar. The custom swatch compares CurrentColor
    /// with these ARGB values to decide whether a colour outside the palette is active.
    /// </summary>
    private static readonly (Color c, string name)[] Palette =
    [
        (Color.FromArgb(0xFF, 0x3B, 0x30), "Red"), (Color.FromArgb(0xFF, 0x95, 0x00), "Orange"),
        (Color.FromArgb(0xFF, 0xD6, 0x0A), "Yellow"), (Color.FromArgb(0x34, 0xC7, 0x59), "Green"),
        (Color.FromArgb(0x0A, 0x84, 0xFF), "Blue"), (Color.FromArgb(0xAF, 0x52, 0xDE), "Purple"),
        (Color.FromArgb(0x1C, 0x1C, 0x1E), "Black"), (Color.White, "White"),
    ];
    /// <summary>
    /// Last colour used per tool. Tools without an entry fall back to DefaultColor through
    /// CurColor, so only Highlight starts with its own colour.
    /// </summary>
    private readonly Dictionary<Tool, Color> _toolColor = new() { [Tool.Highlight] = Color.FromArgb(0xFF, 0xD6, 0x0A) };
    /// <summary>
    /// Widths offered in the bar. A size button shows as selected only when _width is within 0.01
    /// of its value.
    /// </summary>
    private static readonly (float w, string name)[] Sizes = [(2, "Thin"), (4, "Medium"), (7, "Thick"), (12, "Heavy")];
    /// <summary>
    /// Starting width, the same as the "Medium" entry.
    /// </summary>
    private float _width = 4f;

    // ------------------------------------------------------------ tool table
    // One definition drives the rail items, their keyboard shortcuts and the
    // hint shown in the header bar.
    private static readonly (Tool tool, Ico icon, string label, Keys key, string hint)[] ToolDefs =
    [
        (Tool.Select,    Ico.Select,    "Select",    Keys.V, "Click markup to select · drag to move · drag the dots to resize · Delete removes"),
        (Tool.Arrow,     Ico.Arrow,     "Arrow",     Keys.A, "Drag to draw an arrow · Shift snaps to 45°"),
        (Tool.Line,      Ico.Line,      "Line",      Keys.L, "Drag to draw a line · Shift snaps to 45°"),
        (Tool.Box,       Ico.Box,       "Box",       Keys.R, "Drag to draw a box · Shift makes a square"),
        (Tool.Ellipse,   Ico.Ellipse,   "Ellipse",   Keys.E, "Drag to draw an ellipse · Shift makes a circle"),
        (Tool.Pen,       Ico.Pen,       "Pen",       Keys.P, "Drag to draw freehand"),
        (Tool.Highlight, Ico.Highlight, "Highlight", Keys.H, "Drag over an area to highlight it"),
        (Tool.Text,      Ico.Text,      "Text",      Keys.T, "Click to type · Enter finishes · Shift+Enter adds a line"),
        (Tool.Step,      Ico.Step,      "Step",      Keys.N, "Click to drop numbered steps 1, 2, 3…"),
        (Tool.Blur,      Ico.Blur,      "Blur",      Keys.B, "Drag over anything sensitive to pixelate it"),
        (Tool.Crop,      Ico.Crop,      "Crop",      Keys.C, "Drag the area to keep · Ctrl+Z undoes"),
    ];
    // groups in the rail — hairline separator goes after these tools
    private static readonly HashSet<Tool> SeparatorAfter = [Tool.Select, Tool.Text, Tool.Blur];

    // ---------------------------------------------------------------- view
    private float _zoom = 1f;       // screen px per image px
    /// <summary>
    /// Panning and plain wheel scrolling also clear this. LayoutWorkspace reads it to choose
    /// between refitting and only re-clamping the origin.
    /// </summary>
    private bool _fitMode = true;   // keep fitting on resize until the user zooms
    // Captures are saved here — a folder of its own so the screenshots never
    // mix with the rest of Pictures.
    public static string CapturesFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "SnapMark");

    // ------------------------------------------------------------ chrome
    private readonly Surface _header, _view;
    /// <summary>
    /// Used only for header buttons. Workspace tips are painted by PaintTopLayer instead.
    /// </summary>
    private readonly ToolTip _tips = new() { ShowAlways = true };
    /// <summary>
    /// One rail button per tool, filled in BuildWorkspace. LayoutWorkspace, SetTool and PaintPanels
    /// read the bounds from here.
    /// </summary>
    private readonly Dictionary<Tool, UiItem> _toolItems = new();
    /// <summary>
    /// Each palette swatch paired with its colour, in palette order, which is also their
    /// left-to-right layout order.
    /// </summary>
    private readonly List<(UiItem it, Color c)> _swatches = [];
    /// <summary>
    /// Assigned in BuildWorkspace, which runs from the constructor before anything reads it.
    /// </summary>
    private UiItem _customSwatch = null!;
    /// <summary>
    /// Size buttons paired with their widths, in Sizes order.
    /// </summary>
    private readonly List<(UiItem it, float w)> _sizeItems = [];
    /// <summary>
    /// Zoom panel items in left-to-right order. LayoutWorkspace tells the percentage label apart by
    /// reference and gives it a wider slot.
    /// </summary>
    private readonly List<UiItem> _zoomItems = [];
    /// <summary>
    /// All assigned in BuildHeader, which the constructor runs before any layout or paint.
    /// </summary>
    private UiItem _undoItem = null!, _redoItem = null!, _saveItem = null!, _saveAsItem = null!;
    private UiItem _copyItem = null!, _dragItem = null!, _newItem = null!, _zoomLabel = null!;
    private Bitmap? _logo;

    /// <summary>
    /// Panel rectangles in view coordinates, computed by LayoutWorkspace. EnsurePanelLayer puts
    /// them into its cache key, so moving a panel redraws the cached layer.
    /// </summary>
    private RectangleF _railRect, _barRect, _zoomRect;
    /// <summary>
    /// Y positions of the hairlines between rail groups, one for each tool in SeparatorAfter.
    /// </summary>
    private readonly List<float> _railSeps = [];
    /// <summary>
    /// X position of the vertical hairline between the custom swatch and the size buttons.
    /// </summary>
    private float _barSepX;
    /// <summary>
    /// X positions of the short vertical dividers between header button groups. LayoutHeader
    /// rebuilds the list and PaintHeader draws it.
    /// </summary>
    private readonly List<float> _headerDividers = [];
    /// <summary>
    /// Left edge of the leftmost header button. PaintHeader uses it to limit how wide the size
    /// readout and the hint may grow.
    /// </summary>
    private float _headerButtonsLeft;

    /// <summary>
    /// A value of -1 means not placed yet. The first layout or SetTool then jumps straight to the
    /// target instead of sliding in from the top.
    /// </summary>
    private float _indicatorY = -1f;        // animated tool-selection indicator
    /// <summary>
    /// Y of the active tool's rail button. AnimateWorkspace eases _indicatorY toward it.
    /// </summary>
    private float _indicatorTarget;
    private string _toastText = "";         // transient "Saved…" pill
    private Ico _toastIcon = Ico.Check;
    /// <summary>
    /// Start time of the current toast. PaintTopLayer's fade and AnimateWorkspace's expiry are both
    /// measured from it.
    /// </summary>
    private DateTime _toastAt;
    private Action? _toastClick;            // optional action — the toast becomes a button
    /// <summary>
    /// Where the toast was last painted. ViewDown tests clicks against it, so it is only meaningful
    /// after at least one paint.
    /// </summary>
    private RectangleF _toastRect;
    /// <summary>
    /// The current tool's hint from ToolDefs. PaintHeader shows it only when it fits in full.
    /// </summary>
    private string _hint = "";

    public EditorForm(Bitmap image)
    {
        // Crop later replaces _base with a new bitmap, while undo snapshots keep earlier ones.
        _base = image;
        Icon = AppIcon.Get();
        // Lets the form see key events first, including the Space release that OnKeyUp uses to end
        // panning.
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        // Every size in this form is computed in code and multiplied by S, so WinForms
        // auto-scaling is turned off.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Bg;
        // Needs only _base, since _savedPath is still null here.
        UpdateTitle();

        _header = new Surface { Dock = DockStyle.Top, Name = "header" };
        _view = new Surface { Dock = DockStyle.Fill, Name = "view" };
        Controls.Add(_view);   // Dock.Fill first — it claims what the header leaves
        Controls.Add(_header);

        // Each surface raises LayoutItems when it needs bounds, and the handlers recompute every
        // item's rectangle.
        _header.LayoutItems += (_, _) => LayoutHeader();
        _header.PaintBack = PaintHeader;
        // Header tips use the WinForms ToolTip, placed 8*S below the button and shown for 5
        // seconds.
        _header.ShowTip = it =>
        {
            _tips.Show(it.Tip!, _header, (int)it.Bounds.X, (int)(it.Bounds.Bottom + 8 * S), 5000);
        };
        _header.HideTip = () => _tips.Hide(_header);

        // The view paints in layers: PaintBack draws the canvas, PaintChrome the panels, and
        // PaintTop the tooltips and toast. AnimateWorkspace reports whether anything is still
        // moving.
        _view.LayoutItems += (_, _) => LayoutWorkspace();
        _view.PaintBack = PaintWorkspace;
        _view.PaintChrome = PaintPanels;
        _view.PaintTop = PaintTopLayer;
        _view.Animate = AnimateWorkspace;
        _view.SurfaceDown += ViewDown;
        _view.SurfaceMove += ViewMove;
        _view.SurfaceUp += ViewUp;
        _view.MouseWheel += OnWheel;

        // BuildWorkspace must run before SetTool, so that SetTool finds the Arrow rail item and
        // can set the indicator target.
        BuildHeader();
        BuildWorkspace();
        SetTool(Tool.Arrow);
        // Removed again in Dispose. OnThemeChanged re-posts itself with BeginInvoke when it is
        // raised off the UI thread.
        Theme.Changed += OnThemeChanged;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Styling the title bar needs a window handle, so it happens here and again from
        // OnThemeChanged when a handle exists.
        Theme.StyleTitleBar(Handle, Theme.Header);
    }

    private void OnThemeChanged()
    {
        // The theme event can arrive after the window has closed, so a disposed form does nothing.
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(OnThemeChanged)); return; }
        BackColor = Theme.Bg;          // this is what shows around the surfaces
        // The cached dot tile was painted in the old theme colours. EnsureDotsLayer keys on
        // Theme.IsDark, so it rebuilds from the new brush on the next paint.
        _dotBrush?.Dispose();
        _dotBrush = null;              // rebuilt in the new page colors
        if (IsHandleCreated) Theme.StyleTitleBar(Handle, Theme.Header);
        if (_textBox != null) StyleTextBox();
        _header.Invalidate();
        _view.Invalidate();
    }

    /// Sizes the window around the image on the screen under the cursor,
    /// capped at 90% of its working area.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The header height is set here rather than in the constructor.
        _header.Height = (int)(58 * S);
        MinimumSize = new Size((int)(940 * S), (int)(640 * S));
        Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Horizontal room beyond the image: 220*S for the rail and margins, plus the window frame,
        // measured as Width minus ClientSize.Width.
        int chromeW = (int)(220 * S) + (Width - ClientSize.Width);
        // Vertical room beyond the image: the 58*S header plus 170*S for the bottom bar and
        // margins, plus the frame.
        int chromeH = (int)(58 * S + 170 * S) + (Height - ClientSize.Height);
        // Example: a 3000-pixel-wide image on a 1920-wide work area gives min(3000 + chromeW,
        // 1728) = 1728. A 300-pixel image falls below MinimumSize, so MinimumSize wins.
        int w = Math.Max(MinimumSize.Width, Math.Min(_base.Width + chromeW, (int)(work.Width * 0.9)));
        int h = Math.Max(MinimumSize.Height, Math.Min(_base.Height + chromeH, (int)(work.Height * 0.9)));
        // Centres the window inside the working area of the screen under the cursor.
        Bounds = new Rectangle(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2, w, h);
        // Both surfaces are laid out before Fit, because FitCore returns early while _area is
        // still empty.
        _header.Relayout();
        _view.Relayout();
        Fit();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Debug trace of the DPI, bounds and theme at first show.
        CaptureSession.Dbg($"editor shown: dpi={this.DeviceDpi} bounds={Bounds} dark={Theme.IsDark}");
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the cached layers, brushes and the logo, and unhooks the static Theme event so
        // the closed form is not called again.
        if (disposing)
        {
            Theme.Changed -= OnThemeChanged;
            _tips.Dispose();
            _dotBrush?.Dispose();
            _scaled?.Dispose();
            _logo?.Dispose();
            _dotsLayer?.Dispose();
            _panelLayer?.Dispose();
            _shadowLayer?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Forwards _view.S. Every pixel constant in this file is multiplied by it.
    /// </summary>
    private float S => _view.S;

    // ------------------------------------------------- items and their painting

    private void BuildHeader()
    {
        // Starts a new capture through the tray. Does nothing if Program.Tray is null.
        _newItem = HeaderButton(Ico.Camera, "New", "New capture  (Ctrl+N)", () => Program.Tray?.Capture());
        _undoItem = HeaderButton(Ico.Undo, null, "Undo  (Ctrl+Z)", Undo);
        _redoItem = HeaderButton(Ico.Redo, null, "Redo  (Ctrl+Y)", Redo);
        // Drag has no Click action. Its Down handler starts DragOut on a left press, which blocks
        // until the drop ends, and then clears the header's pressed state.
        _dragItem = HeaderButton(Ico.Drag, "Drag", "Drag this into an email, chat or folder to attach the image", null);
        _dragItem.Down = e =>
        {
            if (e.Button == MouseButtons.Left) { DragOut(); _header.ResetPress(); }
        };
        _saveItem = HeaderButton(Ico.Save, "Save", "Save a PNG to " + CapturesFolder + "  (Ctrl+S)", QuickSave);
        _saveAsItem = HeaderButton(Ico.ChevronDown, null, "Save as…  (Ctrl+Shift+S)", SaveAs);
        // The only primary button. The lambda drops CopyToClipboard's bool result, which only
        // Ctrl+Shift+C uses.
        _copyItem = HeaderButton(Ico.Copy, "Copy", "Copy to clipboard, then paste anywhere  (Ctrl+C)\nCtrl+Shift+C copies and closes", () => CopyToClipboard(), primary: true);
    }

    private void BuildWorkspace()
    {
        // One rail item per ToolDefs entry. Its tooltip carries the label, the shortcut name and
        // the hint, and clicking selects the tool.
        foreach (var (tool, icon, label, key, hint) in ToolDefs)
        {
            // key.ToString() gives the Keys name, for example "V", which is shown as the keycap.
            // Each iteration's tool is captured separately by the lambdas.
            var item = new UiItem { Tip = label, TipKey = key.ToString(), TipDetail = hint, Click = () => SetTool(tool) };
            item.Paint = (g, i) => PaintToolButton(g, i, icon, tool);
            _toolItems[tool] = item;
            _view.Items.Add(item);
        }

        // One swatch per palette entry. Clicking sets that colour on the tool and on any selection
        // that uses colour.
        foreach (var (c, name) in Palette)
        {
            var item = new UiItem { Tip = name, Click = () => SetColor(c) };
            item.Paint = (g, i) => PaintSwatch(g, i, c);
            _swatches.Add((item, c));
            _view.Items.Add(item);
        }
        // The rainbow swatch after the palette opens a ColorDialog.
        _customSwatch = new UiItem { Tip = "Any color…", Click = PickCustomColor };
        _customSwatch.Paint = PaintCustomSwatch;
        _view.Items.Add(_customSwatch);

        foreach (var (w, name) in Sizes)
        {
            var item = new UiItem { Tip = name, Click = () => SetWidth(w) };
            item.Paint = (g, i) => PaintSize(g, i, w);
            _sizeItems.Add((item, w));
            _view.Items.Add(item);
        }

        // Registers zoom items in call order, and that order is their left-to-right layout order.
        UiItem ZoomItem(Ico? icon, string tip, Action click)
        {
            var item = new UiItem { Tip = tip, Click = click };
            item.Paint = (g, i) => PaintZoomItem(g, i, icon);
            _zoomItems.Add(item);
            _view.Items.Add(item);
            return item;
        }
        // Each click zooms by a factor of 1.25 around the centre of the canvas area.
        ZoomItem(Ico.Minus, "Zoom out  (Ctrl+−)", () => ZoomBy(1 / 1.25f));
        // The percentage label doubles as the Actual size button, leaving fit mode and setting
        // 100%.
        _zoomLabel = ZoomItem(null, "Actual size  (Ctrl+1)", () => { _fitMode = false; SetZoom(1, null); });
        ZoomItem(Ico.Plus, "Zoom in  (Ctrl++)", () => ZoomBy(1.25f));
        ZoomItem(Ico.Fit, "Zoom to fit  (Ctrl+0)", Fit);

        // PaintTopLayer reads _view.TipItem and draws these tips itself, since rail tips overflow
        // the rail.
        _view.ShowTip = _ => { };   // the workspace tips are painted by hand
        _view.HideTip = () => { };
    }

    /// Creates a header button and adds it to the header bar.
    private UiItem HeaderButton(Ico icon, string? text, string tip, Action? click, bool primary = false)
    {
        // The header item's Paint closure captures the icon, text and primary flag, so
        // PaintHeaderButton needs no lookup.
        var item = new UiItem { Tip = tip, Click = click };
        item.Paint = (g, i) => PaintHeaderButton(g, i, icon, text, primary);
        _header.Items.Add(item);
        return item;
    }

    /// Lays the header buttons out right to left.
    private void LayoutHeader()
    {
        float s = S;
        float barH = _header.Height;
        float bh = 34 * s;
        float y = (barH - bh) / 2;
        // x starts 16*S in from the right edge and moves leftward as each button is placed.
        float x = _header.Width - 16 * s;

        _headerDividers.Clear();
        // Moves x left by the width, places the button at the new x, then moves left again by the
        // gap.
        void Place(UiItem it, float w, float gapAfter)
        {
            x -= w;
            it.Bounds = new RectangleF(x, y, w, bh);
            x -= gapAfter;
        }
        // Copy is rightmost. Save and its chevron sit only 1*S apart, so they read as one split
        // button.
        Place(_copyItem, HeaderButtonWidth("Copy") + 6 * s, 10 * s);
        Place(_saveAsItem, 26 * s, 1 * s);
        Place(_saveItem, HeaderButtonWidth("Save") - 4 * s, 4 * s);
        Place(_dragItem, HeaderButtonWidth("Drag"), 12 * s);
        // The divider lands in the middle of the 12*S gap left of Drag, and another 6*S is cleared
        // before Redo.
        _headerDividers.Add(x + 6 * s);
        x -= 6 * s;
        Place(_redoItem, 36 * s, 2 * s);
        Place(_undoItem, 36 * s, 12 * s);
        _headerDividers.Add(x + 6 * s);
        x -= 6 * s;
        Place(_newItem, HeaderButtonWidth("New"), 0);
        // PaintHeader keeps the size readout and the hint to the left of this edge.
        _headerButtonsLeft = x;
    }

    /// How wide a header button is for its label.
    private float HeaderButtonWidth(string? text, bool icon = true)
    {
        // Without text the button is a 36*S square. With text the width is 14*S padding, an 18*S
        // glyph, an 8*S gap, the measured text and 14*S right padding.
        float s = S;
        if (text == null) return 36 * s;
        float left = icon ? 14 * s + 18 * s + 8 * s : 16 * s;
        return left + TextRenderer.MeasureText(text, Theme.Font(13 * s, true)).Width + 14 * s;
    }

    private void PaintHeader(Graphics g)
    {
        float s = S;
        float barH = _header.Height;
        g.Clear(Theme.Header);
        // The bottom hairline is drawn one pixel above the bar's bottom edge, so it stays inside
        // the surface.
        using (var line = new Pen(Theme.Divider)) g.DrawLine(line, 0, barH - 1, _header.Width, barH - 1);

        int logoSize = (int)(24 * s);
        // The logo is redrawn only when its pixel size changes, for example after S changes.
        if (_logo == null || _logo.Width != logoSize)
        {
            _logo?.Dispose();
            _logo = AppIcon.Draw(logoSize);
        }
        float x = 18 * s;
        g.DrawImage(_logo, x, (barH - logoSize) / 2, logoSize, logoSize);
        x += logoSize + 11 * s;

        var titleFont = Theme.Font(15 * s, bold: true);
        using (var textBrush = new SolidBrush(Theme.Text))
            g.DrawString("SnapMark", titleFont, textBrush, new RectangleF(x, 0, 200 * s, barH), Theme.CenterLeft);
        x += Theme.TextWidth(g, "SnapMark", titleFont) + 12 * s;

        var metaFont = Theme.Font(12.5f * s);
        // Image size, followed by the saved file name once there is one.
        string meta = $"{_base.Width} × {_base.Height}" + (_savedPath != null ? "   ·   " + Path.GetFileName(_savedPath) : "");
        // The readout is clipped to the room left of the buttons minus 24*S, and never below zero.
        float metaMax = Math.Max(0, _headerButtonsLeft - x - 24 * s);
        using (var brush = new SolidBrush(Theme.TextFaint))
            g.DrawString(meta, metaFont, brush, new RectangleF(x, 0, metaMax, barH), Theme.CenterLeft);
        // Advances by the drawn width, or by the clipped width when the readout was cut.
        x += Math.Min(metaMax, Theme.TextWidth(g, meta, metaFont)) + 28 * s;

        float hintRoom = _headerButtonsLeft - x - 20 * s;
        // The hint is shown only if it fits whole. Otherwise it is left out rather than truncated.
        if (_hint.Length > 0 && Theme.TextWidth(g, _hint, metaFont) <= hintRoom)
        {
            using (var line = new Pen(Theme.Divider))
                g.DrawLine(line, x - 14 * s, barH / 2 - 9 * s, x - 14 * s, barH / 2 + 9 * s);
            using (var brush = new SolidBrush(Theme.TextDim))
                g.DrawString(_hint, metaFont, brush, new RectangleF(x, 0, hintRoom, barH), Theme.CenterLeft);
        }

        using (var line = new Pen(Theme.Divider))
            foreach (float dx in _headerDividers) g.DrawLine(line, dx, barH / 2 - 10 * s, dx, barH / 2 + 10 * s);

        // Undo and Redo are enabled during paint. PushUndo and Restore both invalidate the header,
        // so this re-runs after each history change.
        _undoItem.Enabled = _undo.Count > 0;
        _redoItem.Enabled = _redo.Count > 0;
    }

    private void PaintHeaderButton(Graphics g, UiItem it, Ico icon, string? text, bool primary)
    {
        float s = S;
        RectangleF r = it.Bounds;
        // The surface tracks which item is pressed. Only Drag clears it early.
        bool down = _header.Pressed == it;

        using var path = Gfx.RoundRect(r, 9 * s);
        if (primary)
        {
            // The primary button gets a shadow that grows with hover and an accent fill that
            // darkens while pressed.
            Theme.Shadow(g, r, 9 * s, (6 + 6 * it.Hover) * s, 70);
            using var fill = Theme.AccentBrush(r, down ? -0.1f : it.Hover * 0.12f);
            g.FillPath(fill, path);
            using var rim = new Pen(Color.FromArgb(45, 255, 255, 255), 1f);
            g.DrawPath(rim, path);
        }
        else
        {
            // Secondary buttons get a fill only while hovered or pressed, with the hover amount as
            // its alpha.
            float fill = down ? 1 : it.Hover;
            if (fill > 0.01f) using (var brush = new SolidBrush(Theme.A(down ? Theme.Border : Theme.SurfaceHi, Math.Max(fill, 0.01f)))) g.FillPath(brush, path);
        }

        // White on the primary button. Secondary buttons blend from dim to full text colour with
        // hover, and use a faded colour when disabled.
        Color color = primary ? Color.White
            : (it.Enabled ? Theme.Lerp(Theme.TextDim, Theme.Text, it.Hover) : Theme.A(Theme.TextFaint, 0.6f));
        float glyph = 18 * s;
        // Icon-only buttons centre the glyph and draw no label.
        if (text == null)
        {
            Icons.Draw(g, icon, new RectangleF(r.X + (r.Width - glyph) / 2, r.Y + (r.Height - glyph) / 2, glyph, glyph), color, 1.75f);
            return;
        }

        float ix = r.X + 13 * s;
        Icons.Draw(g, icon, new RectangleF(ix, r.Y + (r.Height - glyph) / 2, glyph, glyph), color, primary ? 2f : 1.75f);
        using var textBrush = new SolidBrush(color);
        g.DrawString(text, Theme.Font(13 * s, bold: true), textBrush, new RectangleF(ix + glyph + 8 * s, r.Y, r.Width, r.Height), Theme.CenterLeft);
    }

    private void LayoutWorkspace()
    {
        float s = S;
        float vw = _view.Width, vh = _view.Height;
        // Skips layout while the view is tiny, for example while the window is minimised.
        if (vw < 10 || vh < 10) return;

        float btn = 38 * s, gap = 3 * s, pad = 13 * s, rowPad = 6 * s;
        int seps = ToolDefs.Count(d => SeparatorAfter.Contains(d.tool));
        // Example at S=1 with eleven tools and three separators: 12 + 11*38 + 10*3 + 3*13 = 499
        // pixels tall.
        float railH = rowPad * 2 + ToolDefs.Length * btn + (ToolDefs.Length - 1) * gap + seps * pad;
        // The rail's top sits 20*S above centring but never closer than 16*S to the top.
        float railY = Math.Max(16 * s, vh / 2 - railH / 2 - 20 * s);   // sits a touch above centre
        _railRect = new RectangleF(16 * s, railY, btn + rowPad * 2, railH);
        _railSeps.Clear();

        float ty = railY + rowPad;
        foreach (var (tool, _, _, _, _) in ToolDefs)
        {
            _toolItems[tool].Bounds = new RectangleF(16 * s + rowPad, ty, btn, btn);
            ty += btn + gap;
            if (SeparatorAfter.Contains(tool))
            {
                // The hairline goes halfway into the separator padding: ty minus gap is the
                // button's bottom edge, plus pad/2.
                _railSeps.Add(ty - gap + pad / 2);
                ty += pad;
            }
        }

        float sw = 24 * s, swGap = 7 * s, swPad = 14 * s, rowH = 48 * s;
        // Swatch padding, nine swatches with the custom one, eight gaps, the 21*S separator area
        // and four 32*S size buttons 2*S apart. At S=1 that is 28 + 216 + 56 + 21 + 128 + 6 = 455.
        float barW = swPad * 2 + (Palette.Length + 1) * sw + Palette.Length * swGap
                                + 21 * s + Sizes.Length * 32 * s + (Sizes.Length - 1) * 2 * s;
        float zBtn = 32 * s, zGap = 5 * s, zH = 40 * s, zLabel = 56 * s;
        // Three 32*S buttons, the 56*S label and 5*S end padding on each side: 162 pixels at S=1.
        float zW = zGap * 2 + zBtn * 3 + zLabel;
        float barY = vh - 18 * s - rowH;
        float barX = vw / 2 - barW / 2;
        float zX = vw - 18 * s - zW;
        float zY = barY + (rowH - zH) / 2;
        if (barX + barW + 14 * s > zX)       // the bar gives way to the zoom stack;
            barX = zX - 14 * s - barW;       // if that pushes it into the rail, the
        if (barX < _railRect.Right + 14 * s) // zoom stack moves up above the bar
        {
            // Once the zoom stack moves up, the bar goes back to centre, but never left of the
            // rail plus 14*S.
            barX = Math.Max(_railRect.Right + 14 * s, vw / 2 - barW / 2);
            // The zoom stack is lifted to sit 12*S above the bar.
            zY = barY - zH - 12 * s;
        }
        _barRect = new RectangleF(barX, barY, barW, rowH);
        _zoomRect = new RectangleF(zX, zY, zW, zH);

        float ix = barX + swPad;
        foreach (var (it, _) in _swatches)
        {
            // Swatches are centred vertically in the 48*S bar.
            it.Bounds = new RectangleF(ix, barY + (rowH - sw) / 2, sw, sw);
            ix += sw + swGap;
        }
        _customSwatch.Bounds = new RectangleF(ix, barY + (rowH - sw) / 2, sw, sw);
        ix += sw;
        // The hairline sits 10*S right of the custom swatch, inside a 21*S gap before the size
        // buttons.
        _barSepX = ix + 10 * s;
        ix += 21 * s;
        foreach (var (it, _) in _sizeItems)
        {
            it.Bounds = new RectangleF(ix, barY + (rowH - 32 * s) / 2, 32 * s, 32 * s);
            ix += 32 * s + 2 * s;
        }

        float zc = zX + zGap;
        for (int i = 0; i < _zoomItems.Count; i++)
        {
            // The label item gets the wider 56*S slot and the icon buttons get 32*S.
            float bw = ReferenceEquals(_zoomItems[i], _zoomLabel) ? zLabel : zBtn;
            _zoomItems[i].Bounds = new RectangleF(zc, zY + (zH - zBtn) / 2, bw, zBtn);
            zc += bw;
        }

        // The canvas area is whatever the panels leave free.
        float canvasBottom = Math.Min(_barRect.Top, _zoomRect.Top) - 16 * s;
        // The bottom sits 16*S above whichever of the bar and zoom stack is higher. Math.Max keeps
        // at least 60*S of height in very small windows.
        _area = RectangleF.FromLTRB(_railRect.Right + 22 * s, 22 * s, vw - 22 * s,
                                    Math.Max(60 * s, canvasBottom));
        // In fit mode the zoom is recomputed for the new area. Otherwise the zoom stays and only
        // the origin is re-clamped.
        if (_fitMode) FitCore(); else ClampOrigin();

        // The indicator target follows the rail after relayout. The first layout snaps it into
        // place.
        _indicatorTarget = _toolItems[_tool].Bounds.Y;
        if (_indicatorY < 0) _indicatorY = _indicatorTarget;
    }

    /// <summary>
    /// Where the image appears on the view at the current zoom and origin.
    /// </summary>
    private RectangleF ImageRect => new(_origin.X, _origin.Y, _base.Width * _zoom, _base.Height * _zoom);

    /// <summary>
    /// Inverse of the zoom and offset mapping. Example: with origin (100, 50) and zoom 0.5, the
    /// view point (300, 150) maps to image point (400, 200).
    /// </summary>
    private PointF ToImage(Point screen) => new((screen.X - _origin.X) / _zoom, (screen.Y - _origin.Y) / _zoom);
    /// <summary>
    /// Six view pixels expressed in image pixels, so hit targets keep the same size on screen. At
    /// zoom 2 and S=1 the tolerance is 3 image pixels.
    /// </summary>
    private float HitTol => 6 * S / _zoom;

    private void Fit()
    {
        // Re-enters fit mode, so later resizes keep refitting.
        _fitMode = true;
        FitCore();
    }

    private void FitCore()
    {
        if (_area.Width <= 0 || _area.Height <= 0) return; // not laid out yet
        // Never enlarges past 100%. Example: a 2000×1000 image in a 1000×800 area gets min(1, 0.5,
        // 0.8) = 0.5.
        float z = Math.Min(1f, Math.Min(_area.Width / _base.Width, _area.Height / _base.Height));
        // Finishes any open text box first, since its font was sized for the old zoom.
        CommitText();
        // Floors the zoom at 2%, the same minimum SetZoom enforces.
        _zoom = Math.Max(0.02f, z);
        ClampOrigin();
        _view.Invalidate();
    }

    private void ZoomBy(float f)
    {
        _fitMode = false;
        // Zoom buttons and keys scale around the centre of the canvas area.
        SetZoom(_zoom * f, new PointF(_area.X + _area.Width / 2, _area.Y + _area.Height / 2));
    }

    private void SetZoom(float z, PointF? anchor)
    {
        CommitText();
        float old = _zoom;
        // Zoom is kept between 2% and 800%.
        _zoom = Math.Clamp(z, 0.02f, 8f);
        var a = anchor ?? new PointF(_area.X + _area.Width / 2, _area.Y + _area.Height / 2);
        // Keeps the image point under the anchor fixed. Example: anchor x = 500, origin x = 100,
        // zoom 1→2 gives 500 − 400×2 = −300, so image x 400 still lands on 500.
        _origin = new PointF(a.X - (a.X - _origin.X) * (_zoom / old),
                             a.Y - (a.Y - _origin.Y) * (_zoom / old));
        ClampOrigin();
        _view.Invalidate();
    }

    private void ClampOrigin()
    {
        float iw = _base.Width * _zoom, ih = _base.Height * _zoom;
        // An image narrower than the area is centred. A wider one is clamped between area.Right −
        // iw and area.X, so no gap opens at either edge.
        float x = iw <= _area.Width ? _area.X + (_area.Width - iw) / 2 : Math.Clamp(_origin.X, _area.Right - iw, _area.X);
        float y = ih <= _area.Height ? _area.Y + (_area.Height - ih) / 2 : Math.Clamp(_origin.Y, _area.Bottom - ih, _area.Y);
        // Rounded to whole pixels. PaintWorkspace casts the origin to int for the shadow and the
        // scaled image, so those stay aligned with content drawn at the float origin.
        _origin = new PointF(MathF.Round(x), MathF.Round(y));
        // An open text box follows the image when it pans or zooms.
        if (_textBox != null) PositionTextBox();
    }

    /// <summary>
    /// Cached dot tile brush. OnThemeChanged disposes and clears it so it is rebuilt in the new
    /// colours.
    /// </summary>
    private TextureBrush? _dotBrush;

    private TextureBrush DotBrush()
    {
        if (_dotBrush != null) return _dotBrush;
        // One dot per tile of 22*S pixels, never smaller than 8 pixels.
        int tile = Math.Max(8, (int)(22 * S));
        using var bmp = new Bitmap(tile, tile);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Theme.Bg);
            g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            using var dot = new SolidBrush(Theme.Dot);
            float d = 2.2f * S;
            // Centres one dot of diameter 2.2*S in the tile.
            g.FillEllipse(dot, tile / 2f - d / 2, tile / 2f - d / 2, d, d);
        }
        _dotBrush = new TextureBrush(bmp);
        return _dotBrush;
    }

    /// The base scaled down for screen when zoomed out. GDI+ draws small
    /// zoomed-out images with barely any averaging — a one-pixel dotted UI
    /// vanishes and edges turn ragged.
    private Bitmap? _scaled;
    /// <summary>
    /// The base the cached copy was built from. Crop or undo replacing _base invalidates the cache
    /// even when the size is the same.
    /// </summary>
    private Bitmap? _scaledFor;

    private Bitmap? ScaledBase()
    {
        // At 100% and above, returns null and PaintWorkspace draws _base directly through the zoom
        // transform.
        if (_zoom >= 1) return null;
        // Target size in whole pixels, never below 1×1.
        int w = Math.Max(1, (int)MathF.Round(_base.Width * _zoom));
        int h = Math.Max(1, (int)MathF.Round(_base.Height * _zoom));
        if (_scaled != null && ReferenceEquals(_scaledFor, _base) && _scaled.Width == w && _scaled.Height == h)
            return _scaled;
        _scaled?.Dispose();
        // Premultiplied alpha, like the other cached layers here.
        _scaled = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(_scaled);
        g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = Drawing2D.PixelOffsetMode.Half;
        // SourceCopy writes the scaled pixels straight in, without blending against the empty
        // bitmap.
        g.CompositingMode = Drawing2D.CompositingMode.SourceCopy;
        using var attrs = new System.Drawing.Imaging.ImageAttributes();
        attrs.SetWrapMode(Drawing2D.WrapMode.TileFlipXY);   // no transparent fringe at the edge
        g.DrawImage(_base, new Rectangle(0, 0, w, h), 0, 0, _base.Width, _base.Height, GraphicsUnit.Pixel, attrs);
        _scaledFor = _base;
        return _scaled;
    }

    /// <summary>
    /// Copies a region of a cached layer at 1:1 with nearest-neighbour sampling, either replacing
    /// pixels or blending over them. The caller's compositing, offset and interpolation modes are
    /// restored afterwards.
    /// </summary>
    private static void Blit(Graphics g, Bitmap layer, Rectangle dest, Point src, bool copy)
    {
        var oldMode = g.CompositingMode;
        var oldOff = g.PixelOffsetMode;
        var oldInterp = g.InterpolationMode;
        g.CompositingMode = copy ? Drawing2D.CompositingMode.SourceCopy : Drawing2D.CompositingMode.SourceOver;
        g.PixelOffsetMode = Drawing2D.PixelOffsetMode.Half;
        g.InterpolationMode = Drawing2D.InterpolationMode.NearestNeighbor;
        // Source and destination have the same size, so nothing is scaled.
        g.DrawImage(layer, dest, new Rectangle(src, dest.Size), GraphicsUnit.Pixel);
        g.CompositingMode = oldMode;
        g.PixelOffsetMode = oldOff;
        g.InterpolationMode = oldInterp;
    }

    /// <summary>
    /// Dot backdrop for the whole view, rebuilt only when _dotsKey changes.
    /// </summary>
    private Bitmap? _dotsLayer;
    private Bitmap? _panelLayer;
    private Bitmap? _shadowLayer;
    /// <summary>
    /// Each layer is rebuilt only when the key string built from its inputs differs from the stored
    /// one.
    /// </summary>
    private string _dotsKey = "", _panelKey = "", _shadowKey = "";
    /// <summary>
    /// Extra room on each side of the shadow layer, so the soft edge fits around the image.
    /// </summary>
    private float _shadowMargin;

    /// These caches exist because re-rendering blurred shadows on the CPU
    /// every frame is slow; blitting a cached layer is cheap.
    private void EnsureDotsLayer()
    {
        // The key covers the view size, the theme and S, which are all the dots depend on.
        int w = Math.Max(1, _view.Width), h = Math.Max(1, _view.Height);
        string key = $"{w}x{h}|{Theme.IsDark}|{S}";
        if (_dotsLayer != null && _dotsKey == key) return;
        _dotsLayer?.Dispose();
        _dotsLayer = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(_dotsLayer);
        g.FillRectangle(DotBrush(), 0, 0, w, h);   // TextureBrush tiles in page coords, so layer coords line up
        _dotsKey = key;
    }

    private void EnsureShadowLayer()
    {
        float s = S;
        // Keyed on the displayed image size, so zooming or cropping rebuilds the shadow while
        // panning only re-blits it.
        int w = Math.Max(1, (int)MathF.Round(_base.Width * _zoom));
        int h = Math.Max(1, (int)MathF.Round(_base.Height * _zoom));
        string key = $"{w}x{h}|{Theme.IsDark}|{s}";
        if (_shadowLayer != null && _shadowKey == key) return;
        _shadowLayer?.Dispose();
        _shadowMargin = 40 * s;
        int m = (int)_shadowMargin;
        // The layer is the displayed image plus the margin on every side.
        _shadowLayer = new Bitmap(w + m * 2, h + m * 2, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(_shadowLayer);
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        Theme.Shadow(g, new RectangleF(m, m, w, h), 3 * s, 26 * s, a: 150);
        _shadowKey = key;
    }

    private void EnsurePanelLayer()
    {
        float s = S;
        int w = Math.Max(1, _view.Width), h = Math.Max(1, _view.Height);
        // Includes the panel rectangles, so any layout change repaints the panels.
        string key = $"{w}x{h}|{Theme.IsDark}|{s}|{_railRect}|{_barRect}|{_zoomRect}";
        if (_panelLayer != null && _panelKey == key) return;
        _panelLayer?.Dispose();
        _panelLayer = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(_panelLayer);
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;

        // The rail has 16*S corners. The bar and zoom stack are fully rounded pills.
        Theme.Panel(g, _railRect, 16 * s, s);
        Theme.Panel(g, _barRect, _barRect.Height / 2, s);
        Theme.Panel(g, _zoomRect, _zoomRect.Height / 2, s);
        using (var hairline = new Pen(Theme.Divider, 1f))
        {
            foreach (float sy in _railSeps) g.DrawLine(hairline, _railRect.X + 10 * s, sy, _railRect.Right - 10 * s, sy);
            g.DrawLine(hairline, _barSepX, _barRect.Y + 12 * s, _barSepX, _barRect.Bottom - 12 * s);
        }
        _panelKey = key;
    }

    private void PaintWorkspace(Graphics g)
    {
        float s = S;

        // Dotted backdrop — one blit of the cached layer.
        EnsureDotsLayer();
        // Copy mode overwrites the whole client area, so nothing from the previous frame shows
        // through.
        Blit(g, _dotsLayer!, _view.ClientRectangle, Point.Empty, copy: true);

        RectangleF img = ImageRect;

        // Drop shadow under the image, blitted from the cached layer as a ring
        // of four rectangles around the image.
        EnsureShadowLayer();
        int margin = (int)_shadowMargin;
        var shadowDest = new Rectangle((int)_origin.X - margin, (int)_origin.Y - margin,
                                       _shadowLayer!.Width, _shadowLayer.Height);
        var shadowHole = new Rectangle((int)_origin.X, (int)_origin.Y,
                                       _shadowLayer.Width - margin * 2, _shadowLayer.Height - margin * 2);
        // Only the ring outside the image is blitted, as four strips. The image is drawn over the
        // hole afterwards.
        foreach (var piece in new[]
        {
            Rectangle.FromLTRB(shadowDest.Left, shadowDest.Top, shadowDest.Right, shadowHole.Top),
            Rectangle.FromLTRB(shadowDest.Left, shadowHole.Bottom, shadowDest.Right, shadowDest.Bottom),
            Rectangle.FromLTRB(shadowDest.Left, shadowHole.Top, shadowHole.Left, shadowHole.Bottom),
            Rectangle.FromLTRB(shadowHole.Right, shadowHole.Top, shadowDest.Right, shadowHole.Bottom),
        })
        {
            // The shadow can extend past the view, so each strip is clipped, and its source point
            // moves by the same amount.
            var clip = Rectangle.Intersect(piece, _view.ClientRectangle);
            if (clip.Width > 0 && clip.Height > 0)
                Blit(g, _shadowLayer, clip, new Point(clip.X - shadowDest.X, clip.Y - shadowDest.Y), copy: false);
        }

        // Base image
        var small = ScaledBase();
        if (small != null)
        {
            g.InterpolationMode = Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(small, new Rectangle((int)_origin.X, (int)_origin.Y, small.Width, small.Height),
                       0, 0, small.Width, small.Height, GraphicsUnit.Pixel);
        }
        var oldState = g.Save();
        // Under this transform annotations draw in image coordinates, so their strokes scale with
        // the zoom.
        g.TranslateTransform(_origin.X, _origin.Y);
        g.ScaleTransform(_zoom, _zoom);
        if (small == null)
        {
            g.InterpolationMode = Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(_base, new Rectangle(0, 0, _base.Width, _base.Height),
                        0, 0, _base.Width, _base.Height, GraphicsUnit.Pixel);
        }
        g.PixelOffsetMode = Drawing2D.PixelOffsetMode.Default;
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        foreach (var a in _annots)
            if (!a.Hidden) a.Draw(g, _base);
        // The draft is drawn above all committed annotations.
        _draft?.Draw(g, _base);
        g.Restore(oldState);

        // Hairline around the image so light pages read against the backdrop
        // and dark pages read against the shadow.
        using (var border = new Pen(Theme.IsDark ? Color.FromArgb(28, 255, 255, 255) : Color.FromArgb(22, 0, 0, 0), 1f))
            g.DrawRectangle(border, img.X - 0.5f, img.Y - 0.5f, img.Width, img.Height);

        // Selection box + handles, in source-image coordinates.
        if (_selected is { Hidden: false } sel && _drag != DragMode.Draw)
        {
            // The box and handles are mapped to view coordinates by hand after the transform is
            // undone, so dashes and handles keep a constant size on screen.
            var b = sel.Bounds;
            var sr = new RectangleF(_origin.X + b.X * _zoom, _origin.Y + b.Y * _zoom,
                                    b.Width * _zoom, b.Height * _zoom);
            using (var dashed = new Pen(Theme.A(Theme.Accent, 0.9f), 1.25f * s) { DashPattern = [4, 3] })
            using (var path = Gfx.RoundRect(sr, 4 * s)) g.DrawPath(dashed, path);
            // Handle radius in view pixels before scaling by S.
            const float r = 5.5f;
            float hs = r * s;
            using var hb = new SolidBrush(Color.White);
            using var hp = new Pen(Theme.Accent, 2f * s);
            foreach (var p in sel.Handles)
            {
                var hr = new RectangleF(_origin.X + p.X * _zoom - hs, _origin.Y + p.Y * _zoom - hs, hs * 2, hs * 2);
                Theme.Shadow(g, hr, hs, 4 * s, 60);
                g.FillEllipse(hb, hr);
                g.DrawEllipse(hp, hr);
            }
        }

        // Crop selection
        if (_crop is RectangleF c)
        {
            // The crop rectangle is stored in image pixels and mapped to view coordinates here.
            var cr = new RectangleF(_origin.X + c.X * _zoom, _origin.Y + c.Y * _zoom, c.Width * _zoom, c.Height * _zoom);
            // Dim the area that will be removed.
            using (var dim = new Region(img))
            {
                // The dim covers the image minus the kept area.
                dim.Exclude(cr);
                using (var shade = new SolidBrush(Color.FromArgb(150, 8, 10, 16))) g.FillRegion(shade, dim);
            }
            using (var line = new Pen(Color.FromArgb(220, 255, 255, 255), 1f)) g.DrawRectangle(line, cr.X, cr.Y, cr.Width, cr.Height);
            Corners(g, cr, s, Color.White);
            // The readout shows the crop size in image pixels, 10*S below the rectangle.
            SizeBadge(g, $"{(int)c.Width} × {(int)c.Height}", new PointF(cr.X, cr.Bottom + 10 * s), s);
        }

        // Focus ring while editing text
        if (_textBox != null)
        {
            // The focus ring sits 5*S outside the text box on every side.
            var r = new RectangleF(_textBox.Left - 5 * s, _textBox.Top - 5 * s,
                                   _textBox.Width + 10 * s, _textBox.Height + 10 * s);
            using var path = Gfx.RoundRect(r, 6 * s);
            using var pen = new Pen(Theme.Accent, 1.5f * s);
            g.DrawPath(pen, path);
        }
    }

    /// Little L-shaped crop-corner brackets at the corners of a rectangle.
    internal static void Corners(Graphics g, RectangleF r, float s, Color c)
    {
        // Arms are 18*S long but at most a third of the shorter side, so brackets from
        // neighbouring corners never meet on small crops.
        float arm = Math.Min(18 * s, Math.Min(r.Width, r.Height) / 3);
        using var pen = new Pen(c, 2.75f * s) { StartCap = Drawing2D.LineCap.Round, EndCap = Drawing2D.LineCap.Round, LineJoin = Drawing2D.LineJoin.Round };
        // Brackets sit 1.5*S outside the rectangle, so they frame the edge line rather than cover
        // it.
        float o = 1.5f * s;
        g.DrawLines(pen, [new PointF(r.Left - o, r.Top + arm), new PointF(r.Left - o, r.Top - o), new PointF(r.Left + arm, r.Top - o)]);
        g.DrawLines(pen, [new PointF(r.Right - arm, r.Top - o), new PointF(r.Right + o, r.Top - o), new PointF(r.Right + o, r.Top + arm)]);
        g.DrawLines(pen, [new PointF(r.Right + o, r.Bottom - arm), new PointF(r.Right + o, r.Bottom + o), new PointF(r.Right - arm, r.Bottom + o)]);
        g.DrawLines(pen, [new PointF(r.Left + arm, r.Bottom + o), new PointF(r.Left - o, r.Bottom + o), new PointF(r.Left - o, r.Bottom - arm)]);
    }

    /// A small dark capsule with a label — the crop size readout.
    internal static void SizeBadge(Graphics g, string text, PointF at, float s)
    {
        var font = Theme.Font(12 * s, bold: true);
        // The capsule is the text width plus 20*S padding, 24*S tall, with ends rounded to half
        // its height.
        float w = Theme.TextWidth(g, text, font) + 20 * s;
        float h = 24 * s;
        var r = new RectangleF(at.X, at.Y, w, h);
        Theme.Shadow(g, r, h / 2, 8 * s, 90);
        using var path = Gfx.RoundRect(r, h / 2);
        using var brush = new Drawing2D.LinearGradientBrush(new RectangleF(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2), Theme.OverlayAccent, Theme.OverlayAccent2, 0f);
        g.FillPath(brush, path);
        g.DrawString(text, font, Brushes.White, r, Theme.Center);
    }

    private void PaintPanels(Graphics g)
    {
        float s = S;
        EnsurePanelLayer();
        // Each blit is grown by 30*S, so whatever Theme.Panel painted just outside a panel is
        // copied too.
        int glow = (int)(30 * s);
        foreach (var r in new[] { _railRect, _barRect, _zoomRect })
        {
            var src = Rectangle.Intersect(Rectangle.Round(RectangleF.Inflate(r, glow, glow)),
                                          new Rectangle(0, 0, _panelLayer!.Width, _panelLayer.Height));
            if (!src.IsEmpty) Blit(g, _panelLayer!, src, src.Location, copy: false);
        }

        // Selected-tool indicator behind the rail button.
        var active = _toolItems[_tool].Bounds;
        // Uses the active button's X and size but the animated Y, so the highlight slides between
        // tools.
        var indicator = new RectangleF(active.X, _indicatorY, active.Width, active.Height);
        using var ipath = Gfx.RoundRect(indicator, 10 * s);
        using var ibrush = new SolidBrush(Theme.A(Theme.Accent, Theme.IsDark ? 0.20f : 0.12f));
        using var ipen = new Pen(Theme.A(Theme.Accent, Theme.IsDark ? 0.45f : 0.35f), 1f);
        g.FillPath(ibrush, ipath);
        g.DrawPath(ipen, ipath);
    }

    private void PaintToolButton(Graphics g, UiItem it, Ico icon, Tool tool)
    {
        float s = S;
        RectangleF r = it.Bounds;
        // The active tool gets no hover fill. The indicator drawn by PaintPanels sits behind it.
        bool active = tool == _tool;
        if (!active && it.Hover > 0.01f)
        {
            using var path = Gfx.RoundRect(r, 10 * s);
            using var fill = new SolidBrush(Theme.A(Theme.SurfaceHi, it.Hover));
            g.FillPath(fill, path);
        }
        Color color = active ? Theme.AccentText : Theme.Lerp(Theme.TextDim, Theme.Text, it.Hover);
        float glyph = 21 * s;
        Icons.Draw(g, icon, new RectangleF(r.X + (r.Width - glyph) / 2, r.Y + (r.Height - glyph) / 2, glyph, glyph),
                   color, active ? 2f : 1.75f);
    }

    /// <summary>
    /// The colour the current tool would draw with right now.
    /// </summary>
    private Color CurColor => _toolColor.TryGetValue(_tool, out var c) ? c : DefaultColor;

    /// The colour that's being edited: a selected annotation's own colour if the
    /// selection has one, else the tool's last colour. Without this the swatch
    /// row would keep showing the tool's colour while an annotation of another
    /// colour is selected.
    private Color CurrentColor => _selected is { UsesColor: true } s ? s.Color : CurColor;

    private void PaintSwatch(Graphics g, UiItem it, Color c)
    {
        float s = S;
        RectangleF r = it.Bounds;
        // Compared by ARGB, because Color equality also takes a colour's name into account.
        bool sel = CurrentColor.ToArgb() == c.ToArgb();
        // Hover grows the dot by up to 1.5*S on each side.
        float grow = it.Hover * 1.5f * s;
        var dot = new RectangleF(r.X + 2 * s - grow, r.Y + 2 * s - grow, r.Width - 4 * s + grow * 2, r.Height - 4 * s + grow * 2);
        using (var brush = new SolidBrush(c)) g.FillEllipse(brush, dot);
        using (var rim = new Pen(Theme.IsDark ? Color.FromArgb(50, 255, 255, 255) : Color.FromArgb(75, 0, 0, 0), 1f)) g.DrawEllipse(rim, dot);
        if (sel)
        {
            var ring = RectangleF.Inflate(dot, 3.5f * s, 3.5f * s);
            using var pen = new Pen(Theme.Text, 2f * s);
            g.DrawEllipse(pen, ring);
        }
    }

    private void PaintCustomSwatch(Graphics g, UiItem it)
    {
        float s = S;
        RectangleF r = it.Bounds;
        float grow = it.Hover * 1.5f * s;
        var dot = new RectangleF(r.X + 2 * s - grow, r.Y + 2 * s - grow, r.Width - 4 * s + grow * 2, r.Height - 4 * s + grow * 2);
        // Twenty-four 15° wedges starting at the top. Each sweeps 16°, so neighbouring wedges
        // overlap by one degree.
        for (int i = 0; i < 24; i++)
        {
            using var arc = new SolidBrush(FromHue(i * 15));
            g.FillPie(arc, dot.X, dot.Y, dot.Width, dot.Height, i * 15 - 90, 16);
        }
        var hole = RectangleF.Inflate(dot, -dot.Width * 0.24f, -dot.Height * 0.24f);
        // True when the active colour is not in the palette. The centre then shows that colour,
        // and the selection ring moves to this swatch.
        bool custom = !Palette.Any(p => p.c.ToArgb() == CurrentColor.ToArgb());
        using (var fill = new SolidBrush(custom ? CurrentColor : Theme.Surface))
            g.FillEllipse(fill, hole);
        if (!custom) Icons.Draw(g, Ico.Plus, RectangleF.Inflate(hole, -1 * s, -1 * s), Theme.Text, 3f);
        if (custom)
        {
            var ring = RectangleF.Inflate(dot, 3.5f * s, 3.5f * s);
            using var pen = new Pen(Theme.Text, 2f * s);
            g.DrawEllipse(pen, ring);
        }
    }

    private static Color FromHue(float h)
    {
        // Fully saturated hue to RGB, with h in degrees. Example: h = 90 gives x = 1 − |1.5 − 1| =
        // 0.5, which falls in the < 2 branch, so (0.5, 1, 0) becomes (127, 255, 0).
        float x = 1 - Math.Abs(h / 60 % 2 - 1);
        var (r, gg, b) = (h / 60) switch
        {
            < 1 => (1f, x, 0f), < 2 => (x, 1f, 0f), < 3 => (0f, 1f, x), < 4 => (0f, x, 1f), < 5 => (x, 0f, 1f), _ => (1f, 0f, x),
        };
        return Color.FromArgb((int)(r * 255), (int)(gg * 255), (int)(b * 255));
    }

    private void PaintSize(Graphics g, UiItem it, float w)
    {
        float s = S;
        RectangleF r = it.Bounds;
        // Selected when _width matches this entry within 0.01.
        bool sel = Math.Abs(_width - w) < 0.01f;
        if (sel || it.Hover > 0.01f)
        {
            using var path = Gfx.RoundRect(r, 9 * s);
            using var fill = new SolidBrush(Theme.A(Theme.SurfaceHi, sel ? 1f : it.Hover));
            g.FillPath(fill, path);
        }
        // The preview diameter grows with width: 2 gives 5.6*S and 12 gives 16.1*S.
        float d = (3.5f + w * 1.05f) * s;
        // Blur uses no colour, so its previews are neutral.
        var c = _tool == Tool.Blur ? Theme.TextDim : CurrentColor;
        // Never a nearly-invisible preview dot against the pill.
        if (Theme.IsDark && c.GetBrightness() < 0.15f) c = Theme.TextDim;
        if (!Theme.IsDark && c.GetBrightness() > 0.95f) c = Theme.TextFaint;
        using var brush = new SolidBrush(sel ? c : Theme.A(c, 0.75f + 0.25f * it.Hover));
        g.FillEllipse(brush, r.X + (r.Width - d) / 2, r.Y + (r.Height - d) / 2, d, d);
    }

    private void PaintZoomItem(Graphics g, UiItem it, Ico? icon)
    {
        float s = S;
        RectangleF r = it.Bounds;
        // The pill background shows only while the item is hovered or pressed.
        if (it.Hover > 0.01f || _view.Pressed == it)
        {
            using var path = Gfx.RoundRect(r, r.Height / 2);
            using var fill = new SolidBrush(Theme.A(Theme.SurfaceHi, _view.Pressed == it ? 1f : it.Hover));
            g.FillPath(fill, path);
        }
        Color color = Theme.Lerp(Theme.TextDim, Theme.Text, it.Hover);
        if (icon is { } glyphIcon)
        {
            float glyph = 17 * s;
            Icons.Draw(g, glyphIcon, new RectangleF(r.X + (r.Width - glyph) / 2, r.Y + (r.Height - glyph) / 2, glyph, glyph),
                       color, 1.75f);
        }
        else
        {
            using var brush = new SolidBrush(color);
            // The label shows the zoom as a rounded percentage, for example 0.5 becomes "50%".
            g.DrawString($"{_zoom * 100:0}%", Theme.Font(12.5f * s, bold: true), brush, r, Theme.Center);
        }
    }

    /// Everything that has to sit above siblings: tooltips that overflow their
    /// own surface (the rail's tips do) and the momentary overlays.
    private void PaintTopLayer(Graphics g)
    {
        float s = S;
        if (_view.TipItem is { } tipItem)
        {
            var font = Theme.Font(12.5f * s, bold: true);
            var detailFont = Theme.Font(12f * s);
            float labelW = Theme.TextWidth(g, tipItem.Tip!, font);
            // Theme.Keycap is called here with a trailing true, and its return value is used as
            // the keycap width.
            float keyW = tipItem.TipKey != null ? Theme.Keycap(g, tipItem.TipKey, 0, 0, s, true) + 8 * s : 0;
            float detailW = tipItem.TipDetail != null ? Theme.TextWidth(g, tipItem.TipDetail, detailFont) : 0;
            float w = Math.Max(labelW + keyW, detailW) + 24 * s;
            float h = tipItem.TipDetail != null ? 52 * s : 30 * s;
            RectangleF r;
            // Rail tips open to the right of the rail. Tips for bar and zoom items appear 14*S
            // above the item.
            if (_railRect.Contains(tipItem.Bounds.Location))
                r = new RectangleF(_railRect.Right + 10 * s, tipItem.Bounds.Y + (tipItem.Bounds.Height - h) / 2, w, h);
            else
                r = new RectangleF(tipItem.Bounds.X + tipItem.Bounds.Width / 2 - w / 2, tipItem.Bounds.Y - h - 14 * s, w, h);
            // Shifted left when it would pass 6*S from the view's right edge.
            if (r.Right > _view.Width - 6 * s) r.X = _view.Width - 6 * s - r.Width;
            Theme.Shadow(g, r, 8 * s, 10 * s, 110);
            using (var path = Gfx.RoundRect(r, 8 * s))
            using (var fill = new SolidBrush(Theme.Tooltip))
                g.FillPath(fill, path);
            // Single-line tips are centred vertically. With a detail line, the label line is
            // centred 17*S from the top.
            float cy = tipItem.TipDetail != null ? r.Y + 17 * s : r.Y + r.Height / 2;
            using (var brush = new SolidBrush(Theme.TooltipText))
                g.DrawString(tipItem.Tip!, font, brush, new RectangleF(r.X + 12 * s, cy - 12 * s, labelW + 4 * s, 24 * s), Theme.CenterLeft);
            if (tipItem.TipKey != null)
                Theme.Keycap(g, tipItem.TipKey, r.X + 12 * s + labelW + 8 * s, cy, s);
            if (tipItem.TipDetail != null)
                using (var detailBrush = new SolidBrush(Theme.TooltipDim))
                    g.DrawString(tipItem.TipDetail, detailFont, detailBrush, new RectangleF(r.X + 12 * s, r.Y + 26 * s, detailW + 4 * s, 20 * s), Theme.CenterLeft);
        }

        if (_toastText.Length > 0)
        {
            // The toast fades in over 160 ms, stays until 2300 ms, then fades out over 350 ms. At
            // 2475 ms, alpha is 0.5.
            double age = (DateTime.Now - _toastAt).TotalMilliseconds;
            float alpha = age < 160 ? (float)(age / 160) : age < 2300 ? 1f : Math.Max(0, 1f - (float)((age - 2300) / 350));
            // At alpha 0.5, slide is 0.75, so the toast sits 3*S above its resting place at 18*S.
            float slide = 1 - (1 - alpha) * (1 - alpha);     // quad ease-out
            var font = Theme.Font(13 * s, bold: true);
            float textW = Theme.TextWidth(g, _toastText, font);
            float w = textW + 56 * s, h = 40 * s;
            var r = new RectangleF(_area.X + _area.Width / 2 - w / 2, 18 * s - (1 - slide) * 12 * s, w, h);
            // Saved for ViewDown's click test.
            _toastRect = r;
            Theme.Shadow(g, r, h / 2, 14 * s, (int)(140 * alpha));
            using (var path = Gfx.RoundRect(r, h / 2))
            using (var fill = new SolidBrush(Theme.A(Theme.Tooltip, 0.96f * alpha)))
                g.FillPath(fill, path);
            float glyph = 18 * s;
            var gr = new RectangleF(r.X + 16 * s, r.Y + (h - glyph) / 2, glyph, glyph);
            // The check icon gets the success colour. Any other icon gets the overlay accent.
            using (var badge = new SolidBrush(Theme.A(_toastIcon == Ico.Check ? Theme.Good : Theme.OverlayAccent, alpha)))
                g.FillEllipse(badge, RectangleF.Inflate(gr, 1 * s, 1 * s));
            Icons.Draw(g, _toastIcon, RectangleF.Inflate(gr, -3 * s, -3 * s), Theme.A(Color.White, alpha), 3f);
            using var textBrush = new SolidBrush(Theme.A(Theme.TooltipText, alpha));
            g.DrawString(_toastText, font, textBrush,
                         new RectangleF(gr.Right + 10 * s, r.Y, textW + 6 * s, h), Theme.CenterLeft);
        }
    }

    private bool AnimateWorkspace()
    {
        bool busy = false;
        // Each tick covers 30% of the remaining distance, then snaps within half a pixel. From 100
        // px away that leaves 70, then 49.
        if (Math.Abs(_indicatorY - _indicatorTarget) > 0.5f)
        {
            _indicatorY += (_indicatorTarget - _indicatorY) * 0.30f;
            busy = true;
        }
        else _indicatorY = _indicatorTarget;

        if (_toastText.Length > 0)
        {
            // 2650 ms is the end of the fade-out, so the toast is dropped once it is invisible.
            if ((DateTime.Now - _toastAt).TotalMilliseconds > 2650)
            {
                _toastText = "";
                _toastClick = null;
            }
            else busy = true;
        }
        // True keeps the surface ticking while the indicator slides or a toast is showing.
        return busy;
    }

    private void Toast(string text, Ico icon = Ico.Check, Action? click = null)
    {
        _toastText = text;
        _toastIcon = icon;
        _toastClick = click;
        _toastAt = DateTime.Now;
        _view.Kick();           // wakes the workspace's animation timer
    }

    // ----------------------------------------------------------- view input

    private void ViewDown(object? sender, MouseEventArgs e)
    {
        _lastMouse = e.Location;
        // A clickable toast takes the click first. It is cleared before its action runs, and the
        // press goes no further.
        if (_toastText.Length > 0 && _toastClick != null && _toastRect.Contains(e.Location))
        {
            var action = _toastClick;
            _toastText = "";
            _toastClick = null;
            action();
            return;
        }
        // The middle button, or the left button while Space is held, pans instead of using the
        // tool.
        if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && _spaceDown))
        {
            CommitText();
            _panning = true;
            _panStart = e.Location;
            _panOrigin = _origin;
            _view.Cursor = Cursors.SizeAll;
            return;
        }
        // Everything else goes to the tool logic in image coordinates.
        PointerDown(ToImage(e.Location), e.Button, ModifierKeys, e.Clicks);
    }

    private void ViewMove(object? sender, MouseEventArgs e)
    {
        _lastMouse = e.Location;
        if (_panning)
        {
            _fitMode = false;
            // The pointer's total movement since the press is added to the origin at the press,
            // then clamped.
            _origin = new PointF(_panOrigin.X + (e.X - _panStart.X), _panOrigin.Y + (e.Y - _panStart.Y));
            ClampOrigin();
            _view.Invalidate();
            return;
        }
        PointerMove(ToImage(e.Location), ModifierKeys);
    }

    private void ViewUp(object? sender, MouseEventArgs e)
    {
        if (_panning)
        {
            _panning = false;
            // Ending a pan puts back the cursor for whatever is now under the pointer.
            UpdateHoverCursor(ToImage(e.Location));
            return;
        }
        PointerUp(ToImage(e.Location), ModifierKeys);
    }

    private void OnWheel(object? sender, MouseEventArgs e)
    {
        if (e is HandledMouseEventArgs h) h.Handled = true;   // keep the workspace off the wheel
        if ((ModifierKeys & Keys.Control) != 0)
        {
            _fitMode = false;
            // Ctrl+wheel zooms 15% per event around the mouse position, whatever the size of
            // Delta.
            SetZoom(_zoom * (e.Delta > 0 ? 1.15f : 1 / 1.15f), e.Location);
        }
        else
        {
            CommitText();
            // 120 per notch; scroll horizontally with Shift.
            float step = e.Delta / 120f * 70 * S;
            _fitMode = false;
            // Example: one notch up is Delta 120, which at S=1 moves the origin 70 pixels down and
            // shows more of the top.
            _origin = (ModifierKeys & Keys.Shift) != 0
                ? new PointF(_origin.X + step, _origin.Y)
                : new PointF(_origin.X, _origin.Y + step);
            ClampOrigin();
            _view.Invalidate();
        }
    }

    /// <summary>
    /// Window title: the image size, plus the saved file name once there is one.
    /// </summary>
    private void UpdateTitle() => Text = $"SnapMark — {_base.Width} × {_base.Height}" +
        (_savedPath != null ? " — " + Path.GetFileName(_savedPath) : "");

    /// <summary>
    /// Repaints both surfaces, since many edits change both the canvas and the header's undo and
    /// redo state.
    /// </summary>
    private void Inval() { _view.Invalidate(); _header.Invalidate(); }

    // -------------------------------------------------------------- tools

    internal void SetTool(Tool t)
    {
        // Switching tools finishes any open text first.
        CommitText();
        // Entering crop remembers the previous tool and drops the selection, so no selection box
        // shows over the crop.
        if (t == Tool.Crop && _tool != Tool.Crop)
        {
            _toolBeforeCrop = _tool == Tool.Select ? Tool.Arrow : _tool;
            _selected = null;
        }
        _tool = t;
        // Every tool passed here needs exactly one ToolDefs entry, or Single throws.
        _hint = ToolDefs.Single(d => d.tool == t).hint;
        _view.SurfaceCursor = t switch
        {
            Tool.Select => Cursors.Default,
            Tool.Text => Cursors.IBeam,
            _ => Cursors.Cross,
        };
        // Moves the rail highlight toward the new tool. It snaps into place if it has never been
        // placed.
        if (_toolItems.TryGetValue(t, out var it))
        {
            _indicatorTarget = it.Bounds.Y;
            if (_indicatorY < 0) _indicatorY = _indicatorTarget;
        }
        // Wakes the animation so the indicator slides.
        _view.Kick();
        Inval();
    }

    private void SetColor(Color c)
    {
        // Recolours the selection only if it uses colour and the colour differs, pushing undo just
        // once for that change.
        if (_selected is { UsesColor: true } sel && sel.Color != c)
        {
            PushUndo();
            sel.Color = c;
        }
        // An open text box takes the new colour right away.
        if (_textBox != null)
        {
            _textColor = c;
            StyleTextBox();
        }
        // Remembers the colour per tool. With a highlight selected it is stored for Highlight, not
        // the current tool. Example: in Select with a highlight selected, choosing Blue sets
        // Highlight's colour.
        _toolColor[_selected is RectAnnot { Kind: RectKind.Highlight } ? Tool.Highlight : _tool] = c;
        Inval();
    }

    private void PickCustomColor()
    {
        // The dialog opens on the colour currently being edited.
        using var dlg = new ColorDialog { Color = CurrentColor, FullOpen = true };
        if (dlg.ShowDialog(this) == DialogResult.OK) SetColor(dlg.Color);
    }

    private void SetWidth(float w)
    {
        // _width always changes, so the next shape uses it even when only a selection was meant.
        _width = w;
        if (_selected is { } sel && sel.Width != w)
        {
            PushUndo();
            sel.Width = w;
            // Text annotations derive their font size from the chosen width.
            if (sel is TextAnnot ta) ta.Size = TextAnnot.SizeForWidth(w);
        }
        if (_textBox != null)
        {
            // An open text box resizes its font to match the new width.
            _textSize = TextAnnot.SizeForWidth(w);
            StyleTextBox();
        }
        Inval();
    }

    /// Selecting an existing annotation brings its width into the toolbar so an
    /// edit continues with what it already has.
    private void SyncPropsFromSelection()
    {
        // Only the width is copied. The colour is read live through CurrentColor.
        if (_selected is { } sel) _width = sel.Width;
        Inval();
    }

    /// <summary>
    /// Each annotation is cloned, so later in-place edits to _annots do not reach the snapshot,
    /// given that Annot.Clone returns an independent copy.
    /// </summary>
    private List<Annot> CloneAnnots() => _annots.Select(a => a.Clone()).ToList();

    private void PushUndo()
    {
        // _base is stored as is. ApplyCrop assigns the bitmap returned by Gfx.Crop, so the
        // snapshot keeps the earlier one.
        _undo.Add(new Snapshot(_base, CloneAnnots()));
        // At more than 100 entries the oldest snapshot is dropped.
        if (_undo.Count > 100) _undo.RemoveAt(0);
        _redo.Clear();
        // Any edit marks the document dirty, which makes closing autosave.
        _dirty = true;
        _header.Invalidate();
    }

    private void Undo()
    {
        CommitText();
        if (_undo.Count == 0) return;
        // The current state goes onto the redo stack before the newest undo snapshot is restored.
        _redo.Add(new Snapshot(_base, CloneAnnots()));
        Restore(_undo[^1]);
        _undo.RemoveAt(_undo.Count - 1);
    }

    private void Redo()
    {
        CommitText();
        if (_redo.Count == 0) return;
        // Mirrors Undo: the current state goes onto the undo stack, then the newest redo snapshot
        // is restored.
        _undo.Add(new Snapshot(_base, CloneAnnots()));
        Restore(_redo[^1]);
        _redo.RemoveAt(_redo.Count - 1);
    }

    private void Restore(Snapshot s)
    {
        // Only a size change, meaning a crop undone or redone, retitles and refits. Otherwise the
        // view stays where it is.
        bool sizeChanged = s.Base.Size != _base.Size;
        _base = s.Base;
        _annots = s.Annots;
        _selected = null;
        // Undo and redo also count as changes for autosave.
        _dirty = true;
        if (sizeChanged) { UpdateTitle(); Fit(); }
        Inval();
    }

    private Annot? HitTest(PointF p)
    {
        // Searches last to first, matching paint order, so the top-most shape is hit.
        for (int i = _annots.Count - 1; i >= 0; i--)
            if (!_annots[i].Hidden && _annots[i].Hit(p, HitTol)) return _annots[i];
        return null;
    }

    /// <summary>
    /// The highest existing step number plus one, or 1 when there are none. After deleting step 2
    /// of 1, 2, 3 the next is still 4.
    /// </summary>
    private int NextStep() => _annots.OfType<StepAnnot>().Select(s => s.Number).DefaultIfEmpty(0).Max() + 1;

    internal void PointerDown(PointF p, MouseButtons button, Keys mods = Keys.None, int clicks = 1)
    {
        // Remembered before committing, so a Text-tool click while a box is open only finishes
        // that box instead of starting another.
        bool wasEditing = _textBox != null;
        CommitText();
        // Buttons other than left only commit text.
        if (button != MouseButtons.Left) return;
        _downPt = p;
        _lastPt = p;
        // Cleared so the first movement pushes exactly one undo for the whole drag.
        _dragUndoPushed = false;

        // Handle grab (resize) — not while cropping.
        if (_selected != null && _tool != Tool.Crop)
        {
            var handles = _selected.Handles;
            for (int i = 0; i < handles.Length; i++)
            {
                if (Annot.Dist(handles[i], p) <= HitTol * 1.6f)
                {
                    _drag = DragMode.Handle;
                    _handle = i;
                    return;
                }
            }
        }

        switch (_tool)
        {
            case Tool.Select:
                var hit = HitTest(p);
                _selected = hit;
                // A double-click on a text annotation opens it for editing.
                if (hit is TextAnnot ta && clicks >= 2)
                {
                    BeginTextEdit(ta, p);
                    break;
                }
                // Clicking empty space deselects and starts no drag.
                _drag = hit != null ? DragMode.Move : DragMode.None;
                SyncPropsFromSelection();
                break;

            case Tool.Text:
                var existing = HitTest(p) as TextAnnot;
                if (existing != null)
                {
                    _selected = existing;
                    BeginTextEdit(existing, p);
                }
                else if (!wasEditing)
                {
                    BeginTextEdit(null, p);
                }
                break;

            case Tool.Step:
                // Each click drops one numbered step and selects it, as its own undo entry.
                PushUndo();
                var step = new StepAnnot { C = p, Number = NextStep(), Color = CurColor, Width = _width };
                _annots.Add(step);
                _selected = step;
                Inval();
                break;

            case Tool.Crop:
                _drag = DragMode.Crop;
                // The crop starts as an empty rectangle at the press point. PointerMove grows it.
                _crop = new RectangleF(p, SizeF.Empty);
                break;

            default:
                // Builds a zero-size draft of the tool's shape. Every other tool, Pen among them,
                // gets a freehand stroke.
                _draft = _tool switch
                {
                    Tool.Arrow or Tool.Line => new LineAnnot { A = p, B = p, Arrow = _tool == Tool.Arrow },
                    Tool.Box => new RectAnnot { R = new RectangleF(p, SizeF.Empty), Kind = RectKind.Box },
                    Tool.Ellipse => new RectAnnot { R = new RectangleF(p, SizeF.Empty), Kind = RectKind.Ellipse },
                    Tool.Highlight => new RectAnnot { R = new RectangleF(p, SizeF.Empty), Kind = RectKind.Highlight },
                    Tool.Blur => new RectAnnot { R = new RectangleF(p, SizeF.Empty), Kind = RectKind.Blur },
                    _ => new PenAnnot { Points = { p } },
                };
                _draft.Color = CurColor;
                _draft.Width = _width;
                _drag = DragMode.Draw;
                // Nothing is selected while drawing, so no handles show over the draft.
                _selected = null;
                Inval();
                break;
        }
    }

    private static PointF Snap45(PointF a, PointF p)
    {
        float dx = p.X - a.X, dy = p.Y - a.Y;
        // Rounds the angle to the nearest 45° and keeps the length. Example: offset (10, 3) is
        // about 16.7°, which rounds to 0°, giving (a.X + 10.44, a.Y).
        double ang = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
        float len = MathF.Sqrt(dx * dx + dy * dy);
        return new PointF(a.X + len * (float)Math.Cos(ang), a.Y + len * (float)Math.Sin(ang));
    }

    /// Square uses the larger axis and keeps the drag direction on both.
    private static PointF Square(PointF a, PointF p)
    {
        // Example: an offset of (10, −4) gives d = 10 and the point (a.X + 10, a.Y − 10). A zero
        // offset on an axis counts as positive.
        float dx = p.X - a.X, dy = p.Y - a.Y;
        float d = Math.Max(Math.Abs(dx), Math.Abs(dy));
        return new PointF(a.X + Math.Sign(dx == 0 ? 1 : dx) * d, a.Y + Math.Sign(dy == 0 ? 1 : dy) * d);
    }

    internal void PointerMove(PointF p, Keys mods = Keys.None)
    {
        bool shift = (mods & Keys.Shift) != 0;
        switch (_drag)
        {
            case DragMode.Draw:
                // Shift snaps the free end of a line around its start point.
                if (_draft is LineAnnot line) line.B = shift ? Snap45(line.A, p) : p;
                else if (_draft is RectAnnot rect) rect.R = Annot.Norm(_downPt, shift ? Square(_downPt, p) : p);
                else if (_draft is PenAnnot pen)
                {
                    // Skip sub-pixel jitter; one point every 1/zoom px is plenty.
                    // At zoom 0.25, points closer than 4 image pixels are dropped.
                    if (Annot.Dist(pen.Points[^1], p) >= 1f / _zoom) pen.Points.Add(p);
                }
                break;
            case DragMode.Move:
                // Undo is pushed on the first real movement, so a click with no drag adds no
                // history.
                if (!_dragUndoPushed) { PushUndo(); _dragUndoPushed = true; }
                // Moved by the change since the previous move event.
                _selected!.Offset(p.X - _lastPt.X, p.Y - _lastPt.Y);
                break;
            case DragMode.Handle:
                if (!_dragUndoPushed) { PushUndo(); _dragUndoPushed = true; }
                var t = p;
                // With Shift, dragging handle 0 snaps around B and any other handle snaps around
                // A.
                if (shift && _selected is LineAnnot ln) t = Snap45(_handle == 0 ? ln.B : ln.A, p);
                _selected!.MoveHandle(_handle, t);
                break;
            case DragMode.Crop:
                // The crop corner is clamped to the image, so the crop never extends past it.
                var cp = new PointF(Math.Clamp(p.X, 0, _base.Width), Math.Clamp(p.Y, 0, _base.Height));
                _crop = Annot.Norm(_downPt, cp);
                break;
            default:
                // With no drag, only the cursor changes and nothing is repainted.
                UpdateHoverCursor(p);
                return;
        }
        // Next move deltas are measured from here.
        _lastPt = p;
        _view.Invalidate();
    }

    private void UpdateHoverCursor(PointF p)
    {
        // Space shows the hand cursor. Otherwise the tool's cursor is used, and SizeAll replaces
        // it over a handle or, in Select, over any shape.
        var c = _spaceDown ? Cursors.Hand
            : _tool switch { Tool.Select => Cursors.Default, Tool.Text => Cursors.IBeam, _ => Cursors.Cross };
        if (!_spaceDown)
        {
            if (_selected != null && _tool != Tool.Crop
                && _selected.Handles.Any(h => Annot.Dist(h, p) <= HitTol * 1.6f)) c = Cursors.SizeAll;
            else if (_tool == Tool.Select && HitTest(p) != null) c = Cursors.SizeAll;
        }
        _view.SurfaceCursor = c;
        // The view's cursor changes only when no panel item is hot, so buttons keep their own
        // cursor.
        if (_view.Hot == null && _view.Cursor != c) _view.Cursor = c;
    }

    internal void PointerUp(PointF p, Keys mods = Keys.None)
    {
        switch (_drag)
        {
            case DragMode.Draw when _draft is { } draft:
                // Lines shorter than 4 image pixels and rectangles under 3 pixels on either side
                // are dropped as stray clicks.
                bool meaningful = draft switch
                {
                    LineAnnot l => Annot.Dist(l.A, l.B) >= 4,
                    RectAnnot r => r.R.Width >= 3 && r.R.Height >= 3,
                    _ => true,   // pen strokes always count
                };
                if (meaningful)
                {
                    PushUndo();
                    _annots.Add(draft);
                    _selected = draft;
                }
                _draft = null;
                break;

            case DragMode.Crop:
                // Crops smaller than 4 pixels on either side are ignored.
                if (_crop is { } rc && rc.Width >= 4 && rc.Height >= 4) ApplyCrop(rc);
                _crop = null;
                break;
        }
        _drag = DragMode.None;
        Inval();
    }

    private void ApplyCrop(RectangleF c)
    {
        var whole = new Rectangle(Point.Empty, _base.Size);
        // Rounded to whole pixels and limited to the image.
        var r = Rectangle.Intersect(Rectangle.Round(c), whole);
        // Needs at least 2×2 pixels after rounding.
        if (r.Width < 2 || r.Height < 2) return;
        PushUndo();
        _base = Gfx.Crop(_base, r, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // Shifts every annotation by the crop's top-left, so each stays on the same content.
        foreach (var a in _annots) a.Offset(-r.X, -r.Y);
        _selected = null;
        UpdateTitle();
        Fit();
        // Leaves crop mode and returns to the tool used before it.
        SetTool(_toolBeforeCrop);
        Toast("Cropped · Ctrl+Z to undo", Ico.Crop);
    }

    private void DeleteSelected()
    {
        if (_selected == null) return;
        PushUndo();
        _annots.Remove(_selected);
        _selected = null;
        Inval();
    }

    private void Nudge(float dx, float dy)
    {
        if (_selected == null) return;
        // Each nudge is its own undo step, so holding an arrow key builds one entry per press.
        PushUndo();
        _selected.Offset(dx, dy);
        Inval();
    }

    // -------------------------------------------------------------- text

    internal void BeginTextEdit(TextAnnot? existing, PointF p)
    {
        // Any previous box is committed before a new one opens.
        CommitText();
        _editingText = existing;
        _textPos = existing?.Pos ?? p;
        _textSize = existing?.Size ?? TextAnnot.SizeForWidth(_width);
        _textColor = existing?.Color ?? CurColor;
        // The annotation being edited is hidden while the box sits over it, and CommitText shows
        // it again.
        if (existing != null) existing.Hidden = true;

        // Multi-line and unwrapped. The KeyDown handler makes Enter commit, Shift+Enter add a line
        // and Escape cancel.
        _textBox = new TextBox { Multiline = true, AcceptsReturn = true, BorderStyle = BorderStyle.None, WordWrap = false, Text = existing?.Text ?? "" };
        StyleTextBox();
        _textBox.TextChanged += (_, _) => { SizeTextBox(); _view.Invalidate(); };
        _textBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; CommitText(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; CommitText(cancel: true); }
        };
        // Deferred with BeginInvoke so the commit runs after focus has moved, not while the box is
        // still handling its own event.
        _textBox.LostFocus += (_, _) => { if (IsHandleCreated) BeginInvoke(new Action(() => CommitText())); };
        _view.Controls.Add(_textBox);
        PositionTextBox();
        _textBox.Focus();
        // Selecting all means typing replaces an existing text at once.
        _textBox.SelectAll();
        Inval();
    }

    private void StyleTextBox()
    {
        if (_textBox == null) return;
        var old = _textBox.Font;
        // The font is the annotation size times the zoom, in pixels, never below 6. Example: size
        // 24 at zoom 0.5 gives 12 pixels.
        _textBox.Font = new Font(TextAnnot.Family, MathF.Max(6, _textSize * _zoom), FontStyle.Bold, GraphicsUnit.Pixel);
        // The replaced font is disposed, unless it is the control default.
        if (old != null && old != Control.DefaultFont) old.Dispose();
        _textBox.ForeColor = _textColor;
        // Dark text gets a near-white background and light text a dark one, so the typed text
        // stays readable.
        _textBox.BackColor = _textColor.GetBrightness() < 0.3f ? Color.FromArgb(250, 250, 252) : Color.FromArgb(32, 33, 38);
        SizeTextBox();
    }

    private void PositionTextBox()
    {
        if (_textBox == null) return;
        // Placed 2 pixels up and left of the text position in view coordinates.
        var p = new PointF(_origin.X + _textPos.X * _zoom - 2, _origin.Y + _textPos.Y * _zoom - 2);
        _textBox.Location = Point.Round(p);
    }

    private void SizeTextBox()
    {
        if (_textBox == null) return;
        // Measures with an extra "W" so there is room for the next character. An empty box is
        // sized for "Type here".
        var sz = TextRenderer.MeasureText(_textBox.Text.Length == 0 ? "Type here" : _textBox.Text + "W", _textBox.Font);
        // At least 90*S wide, plus padding around the measured text.
        _textBox.Size = new Size(Math.Max(sz.Width + 10, (int)(90 * S)), sz.Height + 6);
    }

    /// <summary>
    /// Replaces the open box's text. Does nothing when no box is open.
    /// </summary>
    internal void SetEditingText(string text) { if (_textBox != null) _textBox.Text = text; }

    internal void CommitText(bool cancel = false)
    {
        if (_textBox == null) return;
        // The field is cleared before the box is disposed, so a re-entrant call during disposal
        // stops at the null check.
        var box = _textBox;
        _textBox = null;
        // Trailing whitespace and blank lines are dropped.
        string txt = box.Text.TrimEnd();
        _view.Controls.Remove(box);
        box.Dispose();

        var edited = _editingText;
        _editingText = null;
        // The edited annotation is shown again, whether the edit was kept or cancelled.
        if (edited != null) edited.Hidden = false;

        if (!cancel)
        {
            if (edited != null)
            {
                // An edit pushes undo only if text, colour or size changed. Emptying the text
                // removes the annotation.
                if (txt != edited.Text || edited.Color != _textColor || edited.Size != _textSize)
                {
                    PushUndo();
                    if (txt.Length == 0) { _annots.Remove(edited); _selected = null; }
                    else { edited.Text = txt; edited.Color = _textColor; edited.Size = _textSize; }
                }
            }
            else if (txt.Length > 0)
            {
                // A new annotation is created only for non-empty text, using the box's position,
                // size and colour.
                PushUndo();
                var ta = new TextAnnot { Pos = _textPos, Text = txt, Size = _textSize, Color = _textColor, Width = _width };
                _annots.Add(ta);
                _selected = ta;
            }
        }
        Inval();
        // Focus goes back to the view so keyboard shortcuts work again.
        if (!IsDisposed) _view.Focus();
    }

    // ------------------------------------------------------------ output

    internal Bitmap Flatten()
    {
        // A new bitmap the size of the base, which the caller must dispose. Callers run CommitText
        // first, so no annotation is left hidden by an open text box.
        var flat = new Bitmap(_base.Width, _base.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(flat))
        {
            // The base is copied at 1:1 before the annotations are drawn over it.
            g.DrawImage(_base, new Rectangle(0, 0, _base.Width, _base.Height),
                        0, 0, _base.Width, _base.Height, GraphicsUnit.Pixel);
            g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            foreach (var a in _annots) a.Draw(g, _base);
        }
        return flat;
    }

    private bool CopyToClipboard()
    {
        CommitText();
        using var flat = Flatten();
        // On failure, TryCopy supplies an error text that is shown in the toast.
        if (ClipboardImage.TryCopy(flat, out var err))
        {
            Toast("Copied to clipboard — paste it anywhere");
            return true;
        }
        Toast("Couldn't copy: " + err, Ico.Close);
        return false;
    }

    /// <summary>
    /// Timestamped to the second, so each capture gets its own file name in the captures folder.
    /// </summary>
    private static string NewAutoPath() =>
        Path.Combine(CapturesFolder, $"SnapMark {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");

    /// True for anything inside our own folder — autosave only overwrites
    /// those, never a file the user explicitly saved elsewhere.
    private static bool IsInCapturesFolder(string path) =>
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(path))?.TrimEnd('\\'),
                      CapturesFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Creates the folder if needed and flattens the image. JPEG paths are written as JPEG and
    /// everything else as PNG. Returns false on any exception, showing a message box unless quiet.
    /// </summary>
    private bool SaveTo(string path, bool quiet = false)
    {
        CommitText();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var flat = Flatten();
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // JPEG has no alpha channel, so the image is drawn onto white first and encoded at
            // quality 92.
            if (ext == ".jpg" || ext == ".jpeg")
            {
                var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                                  .Single(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                using var prm = new System.Drawing.Imaging.EncoderParameters(1);
                prm.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                using var opaque = new Bitmap(flat.Width, flat.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(opaque)) { g.Clear(Color.White); g.DrawImage(flat, 0, 0, flat.Width, flat.Height); }
                opaque.Save(path, jpeg, prm);
            }
            else
            {
                flat.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            // After a good save the path is remembered and dirty is cleared, so closing does not
            // save again.
            _savedPath = path;
            _dirty = false;
            UpdateTitle();
            _header.Invalidate();
            if (!quiet)
            {
                // Clicking the toast opens Explorer with the saved file selected.
                Toast("Saved " + Path.GetFileName(path) + " · click to show", Ico.Check,
                      () => Process.Start("explorer.exe", $"/select,\"{path}\""));
            }
            return true;
        }
        catch (Exception ex)
        {
            // A quiet failure returns false without any message, which is how autosave on close
            // behaves.
            if (!quiet) MessageBox.Show(this, $"Couldn't save the image:\n\n{ex.Message}", "SnapMark",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// Saves over the last saved path, or to a new timestamped file in the captures folder.
    /// </summary>
    private void QuickSave() => SaveTo(_savedPath ?? NewAutoPath());

    private void SaveAs()
    {
        CommitText();
        // Makes sure the folder exists before the dialog opens in it.
        Directory.CreateDirectory(CapturesFolder);
        using var dlg = new SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg",
            FileName = Path.GetFileName(_savedPath ?? NewAutoPath()),
            InitialDirectory = _savedPath != null ? Path.GetDirectoryName(_savedPath)! : CapturesFolder,
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog(this) == DialogResult.OK) SaveTo(dlg.FileName);
    }

    /// Writes a temp PNG and starts a file drag from the header surface — the
    /// user drops it into Explorer (or wherever) as a real file.
    private void DragOut()
    {
        CommitText();
        try
        {
            // The temporary copy goes in its own subfolder of the user's temp directory.
            string dir = Path.Combine(Path.GetTempPath(), "SnapMark");
            Directory.CreateDirectory(dir);
            string tmp = Path.Combine(dir, $"SnapMark {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
            using (var flat = Flatten()) flat.Save(tmp, System.Drawing.Imaging.ImageFormat.Png);
            var data = new DataObject();
            data.SetData(DataFormats.FileDrop, new[] { tmp });
            // Blocks until the drop finishes; the temp file stays (fine — temp dir).
            _header.DoDragDrop(data, DragDropEffects.Copy);
        }
        catch (Exception ex)
        {
            Toast("Drag out failed: " + ex.Message, Ico.Close);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        CommitText();
        // Saves quietly only if there are unsaved edits. A failed save does not stop the window
        // closing.
        if (AutoSaveOnClose && _dirty)
        {
            // Autosave goes back over the capture the editor was opened on when
            // it lives in the captures folder, not a fresh timestamped file.
            string path = _savedPath != null && IsInCapturesFolder(_savedPath)
                ? _savedPath
                : NewAutoPath();
            SaveTo(path, quiet: true);
        }
        base.OnFormClosing(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_textBox is { Focused: true }) return base.ProcessCmdKey(ref msg, keyData);   // typing goes to the box

        switch (keyData)
        {
            // Holding Space arms panning. The _spaceDown check ignores key repeat while it stays
            // held.
            case Keys.Space:
                if (!_spaceDown) { _spaceDown = true; UpdateHoverCursor(ToImage(_lastMouse)); }
                return true;
            case Keys.Control | Keys.Z: Undo(); return true;
            case Keys.Control | Keys.Y:
            case Keys.Control | Keys.Shift | Keys.Z: Redo(); return true;
            case Keys.Control | Keys.C: CopyToClipboard(); return true;
            // Closes the window only if the copy succeeded.
            case Keys.Control | Keys.Shift | Keys.C: if (CopyToClipboard()) Close(); return true;
            case Keys.Control | Keys.S: QuickSave(); return true;
            case Keys.Control | Keys.Shift | Keys.S: SaveAs(); return true;
            case Keys.Control | Keys.N: Program.Tray?.Capture(); return true;
            case Keys.Control | Keys.D0: Fit(); return true;
            case Keys.Control | Keys.D1: _fitMode = false; SetZoom(1, null); return true;
            case Keys.Control | Keys.Oemplus:
            case Keys.Control | Keys.Add: ZoomBy(1.25f); return true;
            case Keys.Control | Keys.OemMinus:
            case Keys.Control | Keys.Subtract: ZoomBy(1 / 1.25f); return true;
            case Keys.Delete:
            // Delete and Backspace both remove the selection.
            case Keys.Back: DeleteSelected(); return true;
            case Keys.Escape:
                // Escape first cancels a drag in progress, then leaves crop mode, and otherwise
                // clears the selection.
                if (_drag != DragMode.None) { _draft = null; _crop = null; _drag = DragMode.None; }
                else if (_tool == Tool.Crop) SetTool(_toolBeforeCrop);
                else _selected = null;
                Inval();
                return true;
            // Arrow keys are handled only with a selection. Otherwise they pass to the base
            // handling.
            case Keys.Left: Nudge(-1, 0); return _selected != null;
            case Keys.Right: Nudge(1, 0); return _selected != null;
            case Keys.Up: Nudge(0, -1); return _selected != null;
            case Keys.Down: Nudge(0, 1); return _selected != null;
            case Keys.Shift | Keys.Left: Nudge(-10, 0); return _selected != null;
            case Keys.Shift | Keys.Right: Nudge(10, 0); return _selected != null;
            case Keys.Shift | Keys.Up: Nudge(0, -10); return _selected != null;
            case Keys.Shift | Keys.Down: Nudge(0, 10); return _selected != null;
        }

        // Plain letters switch tools. Any modifier changes keyData, so Ctrl+V and similar keys do
        // not match.
        foreach (var (tool, _, _, key, _) in ToolDefs)
            if (keyData == key) { SetTool(tool); return true; }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Releasing Space ends pan mode and restores the cursor for where the mouse is.
        if (e.KeyCode == Keys.Space && _spaceDown)
        {
            _spaceDown = false;
            UpdateHoverCursor(ToImage(_lastMouse));
        }
    }

    // ------------------------------------------------------ test support

    internal int AnnotationCount => _annots.Count;
    /// <summary>
    /// The current base size, which changes after a crop.
    /// </summary>
    internal Size ImageSize => _base.Size;
    internal void TestSetColor(Color c) => SetColor(c);
    internal void TestUndo() => Undo();
    internal void TestRedo() => Redo();
    internal void TestDeselect() { _selected = null; Inval(); }
    internal void TestToast(string text) => Toast(text);

    /// <summary>Average milliseconds to paint each workspace layer.</summary>
    internal string TestPaintTimings()
    {
        // Runs each layer five times and reports the average in milliseconds.
        var sw = Stopwatch.StartNew();
        string Time(string name, Action a)
        {
            sw.Restart();
            const int n = 5;
            for (int i = 0; i < n; i++) a();
            return $"{name}={sw.Elapsed.TotalMilliseconds / n:0.0}ms ";
        }
        // An offscreen bitmap the size of the view, so timing does not draw to the screen.
        using var bmp = new Bitmap(_view.Width, _view.Height);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        return Time("dots", () => g.FillRectangle(DotBrush(), _view.ClientRectangle)) +
               Time("imgShadow", () => Theme.Shadow(g, ImageRect, 3 * S, 26 * S, a: 150)) +
               Time("workspaceTotal", () => PaintWorkspace(g)) +
               Time("panels", () => PaintPanels(g)) +
               Time("viewRefresh", () => _view.Refresh()) +
               Time("headerRefresh", () => _header.Refresh());
    }
    /// <summary>
    /// A one-line dump of the toast text, rectangle, age and canvas area.
    /// </summary>
    internal string TestToastState => $"text={(_toastText.Length == 0 ? "<null>" : _toastText)} rect={_toastRect} ageMs={(DateTime.Now - _toastAt).TotalMilliseconds:0} area={_area}";

    internal void TestSelectLast() { _selected = _annots.LastOrDefault(); Inval(); }
    internal Rectangle TestToolScreenRect(Tool t) => _view.RectangleToScreen(Rectangle.Round(_toolItems[t].Bounds));
    internal Rectangle TestCopyScreenRect => _header.RectangleToScreen(Rectangle.Round(_copyItem.Bounds));
    internal Point TestImageToScreen(PointF p) => _view.PointToScreen(Point.Round(new PointF(
        _origin.X + p.X * _zoom, _origin.Y + p.Y * _zoom)));
    internal void TestRefresh()
    {
        _view.Refresh();
        _header.Refresh();
    }

    /// <summary>
    /// Simulates a left-button drag in image coordinates: press at the first point, move through
    /// the rest, release at the last. At least one point is needed.
    /// </summary>
    internal void Drag(Tool tool, params PointF[] pts)
    {
        SetTool(tool);
        PointerDown(pts[0], MouseButtons.Left, Keys.None, 1);
        for (int i = 1; i < pts.Length; i++) PointerMove(pts[i], Keys.None);
        PointerUp(pts[^1], Keys.None);
    }

    // ---------------------------------------------------------------- panning
    private bool _panning;
    /// <summary>
    /// Set while Space is held, and cleared by OnKeyUp.
    /// </summary>
    private bool _spaceDown;
    /// <summary>
    /// View position of the press that started panning.
    /// </summary>
    private Point _panStart;
    /// <summary>
    /// _origin at the moment panning began. The pan offset is added to it.
    /// </summary>
    private PointF _panOrigin;
    /// <summary>
    /// Last pointer position in the view, used to refresh the cursor when Space changes state.
    /// </summary>
    private Point _lastMouse;

    // ---------------------------------------------------------------- input
    private enum DragMode { None, Draw, Move, Handle, Crop }
    /// <summary>
    /// Chosen on pointer down and reset to None on pointer up.
    /// </summary>
    private DragMode _drag;
    /// <summary>
    /// _downPt anchors rectangle and crop drags. _lastPt gives per-move deltas for moving a
    /// selection.
    /// </summary>
    private PointF _downPt, _lastPt;
    /// <summary>
    /// Index into the selection's Handles array that is being dragged.
    /// </summary>
    private int _handle;
    /// <summary>
    /// True once the current drag has pushed its single undo entry.
    /// </summary>
    private bool _dragUndoPushed;

    // ---------------------------------------------------------------- crop
    private RectangleF? _crop;

    // ---------------------------------------------------------------- text
    private TextBox? _textBox;
    /// <summary>
    /// The annotation whose text is open in the box, or null for new text.
    /// </summary>
    private TextAnnot? _editingText;
    /// <summary>
    /// Image-space position where the text box sits.
    /// </summary>
    private PointF _textPos;
    private float _textSize;
    private Color _textColor;

    // ---------------------------------------------------------------- file state
    private string? _savedPath;
    /// <summary>
    /// Starts true, so even an untouched capture is autosaved when the window closes.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// When false, closing never autosaves.
    /// </summary>
    internal bool AutoSaveOnClose = true;

    // ---------------------------------------------------------------- view state
    private PointF _origin;
    /// <summary>
    /// The free part of the view between the panels, where the image is fitted, centred or clamped.
    /// </summary>
    private RectangleF _area;
}
