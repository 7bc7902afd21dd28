/*
 * Lets the user edit a fixed array of hotkey chords, one per slot, each drawn on a custom Surface
 * as a card with a keycap field, a clear button and a status line. Clicking a field puts the form
 * into recording mode (`_recording` holds the slot index, -1 when idle). Key events from
 * ProcessCmdKey, OnKeyDown and OnKeyUp then either update the live modifier display, cancel,
 * switch the slot off, or pass a chord to Accept. Accepted chords trigger ValidateAll, which
 * rebuilds the per-slot status that painting reads and that decides whether saving is allowed.
 * Save copies the working array into Result and closes with OK.
 */
namespace SnapMark;

/// <summary>
/// Shortcut settings. Each chord is recorded rather than typed: click it, hold a
/// modifier if you like, press the key. Esc cancels a recording, Backspace switches
/// the chord off.
/// </summary>
sealed class SettingsForm : Form
{
    /// <summary>What was chosen, one entry per slot; null where the shortcut is off.</summary>
    public HotkeySpec?[] Result { get; private set; }

    const int Slots = AppSettings.Slots;
    static readonly Color Warn = Color.FromArgb(245, 165, 36);
    static readonly Color Bad = Color.FromArgb(240, 82, 82);
    /// <summary>
    /// PaintBack and ValidateAll index this by slot, so it must hold at least Slots entries.
    /// </summary>
    static readonly string[] Labels = ["Capture", "Alternate", "Copy to clipboard", "Record screen"];

    /// <summary>
    /// Working copy edited by the form; callers only see it through Result after a successful save.
    /// </summary>
    readonly HotkeySpec?[] _specs;
    /// <summary>
    /// Kind codes: 0 off, 1 ready, 2 warning (duplicate or taken elsewhere), 3 error from
    /// HotkeySpec.Problem. Kinds 2 and 3 block saving through CanSave.
    /// </summary>
    readonly (int kind, string text)[] _status = new (int, string)[Slots];
    readonly UiItem[] _fields = new UiItem[Slots];
    readonly UiItem[] _clears = new UiItem[Slots];
    readonly RectangleF[] _cards = new RectangleF[Slots];
    readonly Surface _s;
    readonly UiItem _reset, _cancel, _save;
    /// <summary>
    /// Index of the slot currently listening for keys, or -1 when idle. `_liveMods` holds the
    /// modifiers drawn while listening, and `_recordError` replaces the listening hint until
    /// recording stops or restarts.
    /// </summary>
    int _recording = -1;
    uint _liveMods;
    string? _recordError;

    public SettingsForm(HotkeySpec?[] current)
    {
        // Copies into an array of exactly Slots entries: if `current` is shorter, the missing
        // slots start off, and extra entries are ignored.
        _specs = new HotkeySpec?[Slots];
        for (int i = 0; i < Slots; i++)
            _specs[i] = i < current.Length ? current[i] : null;

        Text = "SnapMark Settings";
        Icon = AppIcon.Get();
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = MinimizeBox = false;
        // Manual, because OnLoad centres the window on the screen under the cursor.
        StartPosition = FormStartPosition.Manual;
        // Sizes are scaled by hand through S instead of by WinForms autoscaling.
        AutoScaleMode = AutoScaleMode.None;
        // Lets OnKeyDown and OnKeyUp on the form see keys while the Surface has focus.
        KeyPreview = true;
        BackColor = Theme.Bg;

        _s = new Surface { Dock = DockStyle.Fill, Name = "settings" };
        Controls.Add(_s);
        _s.PaintBack = PaintBack;
        _s.LayoutItems += (_, _) => DoLayout();
        _s.ShowTip = _ => { };
        _s.HideTip = () => { };

        for (int i = 0; i < Slots; i++)
        {
            // A per-iteration copy, so each lambda captures its own slot rather than the shared
            // loop variable.
            int idx = i;
            _fields[i] = new UiItem { Click = () => StartRecording(idx), Paint = (g, it) => PaintField(g, it, idx) };
            _clears[i] = new UiItem
            {
                Click = () => { _specs[idx] = null; StopRecording(); ValidateAll(); },
                Paint = (g, it) => PaintIconButton(g, it, Ico.Close),
            };
            _s.Items.Add(_fields[i]);
            _s.Items.Add(_clears[i]);
        }
        _reset = new UiItem { Click = ResetDefaults, Paint = (g, it) => PaintButton(g, it, "Reset to defaults", false, true) };
        _cancel = new UiItem { Click = Close, Paint = (g, it) => PaintButton(g, it, "Cancel", false, false) };
        _save = new UiItem { Click = SaveAndClose, Paint = (g, it) => PaintButton(g, it, "Save", true, false) };
        _s.Items.AddRange([_reset, _cancel, _save]);

        // Removed again in Dispose.
        Theme.Changed += OnThemeChanged;
    }

    /// <summary>
    /// DPI scale factor; at 144 DPI this is 1.5, so the 700-wide client area becomes 1050 pixels.
    /// </summary>
    float S => this.DeviceDpi / 96f;
    /// <summary>
    /// Saving is blocked while recording, or if any slot is a duplicate, taken elsewhere, or
    /// rejected by Problem.
    /// </summary>
    bool CanSave => _recording < 0 && _status.All(st => st.kind is not 2 and not 3);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.StyleTitleBar(Handle, Theme.Bg);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // At S = 1.25 this gives a client area of 875 by 742.
        ClientSize = new Size((int)(700 * S), (int)(594 * S));
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
        _s.Relayout();
        // Validation runs here and not in the constructor, because IsAvailable only really probes
        // a chord once the handle exists.
        ValidateAll();
    }

    void OnThemeChanged()
    {
        if (IsDisposed) return;
        // The theme event may arrive off the UI thread, so it is re-posted through BeginInvoke.
        // The IsDisposed check keeps a late event from touching a closed form.
        if (InvokeRequired) { BeginInvoke(new Action(OnThemeChanged)); return; }
        BackColor = Theme.Bg;
        if (IsHandleCreated) Theme.StyleTitleBar(Handle, Theme.Bg);
        _s.Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribes so Theme no longer holds a reference to this form or calls into it after
        // disposal.
        if (disposing) Theme.Changed -= OnThemeChanged;
        base.Dispose(disposing);
    }

    void DoLayout()
    {
        float s = S, w = _s.Width, h = _s.Height, pad = 28 * s;
        for (int i = 0; i < Slots; i++)
        {
            // Cards are 80·s tall and stacked every 92·s starting at 112·s, leaving a 12·s gap; at
            // s = 1, slot 2 starts at y = 296.
            _cards[i] = new RectangleF(pad, 112 * s + i * 92 * s, w - pad * 2, 80 * s);
            var c = _cards[i];
            float fw = 250 * s, fh = 44 * s, cs = 36 * s;
            // The clear button sits 16·s inside the card's right edge, vertically centred, and the
            // field is placed 8·s to its left.
            _clears[i].Bounds = new RectangleF(c.Right - 16 * s - cs, c.Y + (c.Height - cs) / 2, cs, cs);
            _fields[i].Bounds = new RectangleF(_clears[i].Bounds.X - 8 * s - fw, c.Y + (c.Height - fh) / 2, fw, fh);
        }
        // Buttons share a bottom row: Save at the right, Cancel 10·s to its left. Reset hugs the
        // left and is sized from its measured text plus 28·s.
        float bh = 38 * s, by = h - pad - bh;
        _save.Bounds = new RectangleF(w - pad - 110 * s, by, 110 * s, bh);
        _cancel.Bounds = new RectangleF(_save.Bounds.X - 10 * s - 100 * s, by, 100 * s, bh);
        float rw = TextRenderer.MeasureText("Reset to defaults", Theme.Font(13 * s, true)).Width + 28 * s;
        _reset.Bounds = new RectangleF(pad - 12 * s, by, rw, bh);
    }

    void PaintBack(Graphics g)
    {
        float s = S, pad = 28 * s;
        g.Clear(Theme.Bg);

        Icons.Draw(g, Ico.Keyboard, new RectangleF(pad, 30 * s, 26 * s, 26 * s), Theme.AccentText, 1.75f);
        using (var b = new SolidBrush(Theme.Text))
            g.DrawString("Keyboard shortcuts", Theme.Font(20 * s, true), b, new RectangleF(pad + 36 * s, 26 * s, 400 * s, 34 * s), Theme.CenterLeft);
        using (var b = new SolidBrush(Theme.TextDim))
            g.DrawString("Choose the key chords that start a capture. Click a shortcut, then press the keys.",
                Theme.Font(13 * s), b, new RectangleF(pad, 66 * s, _s.Width - pad * 2, 22 * s), Theme.CenterLeft);

        for (int i = 0; i < Slots; i++)
        {
            var card = _cards[i];
            using (var path = Gfx.RoundRect(card, 14 * s))
            using (var fill = new SolidBrush(Theme.Surface))
            using (var edge = new Pen(_recording == i ? Theme.A(Theme.Accent, 0.55f) : Theme.Border))
            { g.FillPath(fill, path); g.DrawPath(edge, path); }
            using (var b = new SolidBrush(Theme.Text))
                g.DrawString(Labels[i], Theme.Font(14.5f * s, true), b, new RectangleF(card.X + 20 * s, card.Y + 14 * s, 200 * s, 26 * s), Theme.CenterLeft);

            (int kind, string text) st = _recording == i ? (_recordError is null ? (1, "Listening… Esc cancels, Backspace turns it off") : (3, _recordError)) : _status[i];
            var col = st.kind switch { 1 => _recording == i ? Theme.AccentText : Theme.Good, 2 => Warn, 3 => Bad, _ => Theme.TextFaint };
            float rowY = card.Y + 48 * s, dot = 14 * s;
            float sx = card.X + 20 * s, sw = _fields[i].Bounds.X - sx - 12 * s;
            // Marker: a check for ready, a filled dot for warnings, errors or listening, and a
            // hollow ring for off.
            if (st.kind == 1 && _recording != i)
                Icons.Draw(g, Ico.Check, new RectangleF(sx, rowY - dot / 2, dot, dot), col, 2.6f);
            else if (st.kind is 2 or 3 || _recording == i)
                using (var b = new SolidBrush(col)) g.FillEllipse(b, sx + 3 * s, rowY - 4 * s, 8 * s, 8 * s);
            else
                using (var p = new Pen(col, 1.5f * s)) g.DrawEllipse(p, sx + 3 * s, rowY - 4 * s, 8 * s, 8 * s);
            using (var b = new SolidBrush(st.kind == 0 ? Theme.TextFaint : col))
                g.DrawString(st.text, Theme.Font(12.5f * s), b, new RectangleF(sx + dot + 6 * s, rowY - 10 * s, sw - dot - 6 * s, 20 * s), Theme.CenterLeft);
        }

        // Save enabling and clear-button visibility are refreshed on every repaint, so each
        // Invalidate brings them in line with the current state.
        _save.Enabled = CanSave;
        for (int i = 0; i < Slots; i++)
            _clears[i].Visible = _specs[i] is not null || _recording == i;
    }

    /// <summary>The shortcut box: holds a chord, already laid out as keycaps.</summary>
    void PaintField(Graphics g, UiItem it, int i)
    {
        float s = S;
        var r = it.Bounds;
        bool rec = _recording == i;
        using var field = Gfx.RoundRect(r, 10 * s);
        // The recording field gets a shadow and an accent outline with a soft glow to show it is
        // listening.
        if (rec) Theme.Shadow(g, r, 10 * s, 8 * s, 60);
        using (var fill = new SolidBrush(rec ? Theme.Surface : Theme.Lerp(Theme.SurfaceHi, Theme.Border, it.Hover * 0.35f)))
            g.FillPath(fill, field);
        if (rec)
        {
            using (var glow = new Pen(Theme.A(Theme.Accent, 0.25f), 6 * s)) g.DrawPath(glow, field);
            using var edge = new Pen(Theme.Accent, 2 * s);
            g.DrawPath(edge, field);
        }
        else
        {
            using var edge = new Pen(Theme.Lerp(Theme.Border, Theme.TextFaint, it.Hover), 1f);
            g.DrawPath(edge, field);
        }

        float x = r.X + 10 * s, cy = r.Y + r.Height / 2;
        // While recording, parts come from a spec built from the live modifiers and Keys.None;
        // [..^1] drops its final part, so only the parts before it become keycaps.
        string[]? parts = rec ? new HotkeySpec(_liveMods, Keys.None).Parts[..^1] : _specs[i]?.Parts;
        if (parts is not null)
            foreach (var p in parts)
                x += Chip(g, p, x, cy, s) + 6 * s;

        // While recording, the hint is a prompt when no keycap is drawn and an ellipsis after held
        // modifiers. An idle slot that is off shows the "click to set" text, and a set slot shows
        // none.
        string? hint = rec ? (parts!.Length == 0 ? "Press a shortcut…" : "…") : (_specs[i] is null ? "Off — click to set" : null);
        if (hint is not null)
            using (var b = new SolidBrush(rec ? Theme.AccentText : Theme.TextFaint))
                g.DrawString(hint, Theme.Font(13 * s, rec), b, new RectangleF(x + 2 * s, r.Y, r.Right - x - 4 * s, r.Height), Theme.CenterLeft);

        // The edit pen fades in with Hover, only on set, idle fields.
        if (!rec && it.Hover > 0.01f && _specs[i] is not null)
        {
            float iw = 15 * s;
            Icons.Draw(g, Ico.Pen, new RectangleF(r.Right - 12 * s - iw, cy - iw / 2, iw, iw), Theme.A(Theme.TextDim, it.Hover), 1.75f);
        }
    }

    /// <summary>One keycap: a rounded box with the key name in it. Returns the width used.</summary>
    static float Chip(Graphics g, string text, float x, float cy, float s)
    {
        var font = Theme.Font(12.5f * s, true);
        // Width is at least 28·s, otherwise the text width plus 18·s padding: at s = 1, a 6-wide
        // label gives 28 and a 40-wide label gives 58.
        float w = Math.Max(28 * s, Theme.TextWidth(g, text, font) + 18 * s), h = 28 * s;
        var box = new RectangleF(x, cy - h / 2, w, h);
        // A copy shifted 2·s down is filled first so the cap appears raised.
        using (var depth = Gfx.RoundRect(new RectangleF(box.X, box.Y + 2 * s, box.Width, box.Height), 7 * s))
        using (var shade = new SolidBrush(Theme.IsDark ? Color.FromArgb(120, 0, 0, 0) : Color.FromArgb(40, 0, 0, 0)))
            g.FillPath(shade, depth);
        using (var cap = Gfx.RoundRect(box, 7 * s))
        using (var fill = new SolidBrush(Theme.IsDark ? Theme.Lerp(Theme.Surface, Theme.SurfaceHi, 1.4f) : Color.White))
        using (var edge = new Pen(Theme.Border, 1f))
        { g.FillPath(fill, cap); g.DrawPath(edge, cap); }
        using (var b = new SolidBrush(Theme.Text))
            g.DrawString(text, font, b, box, Theme.Center);
        return w;
    }

    void PaintIconButton(Graphics g, UiItem it, Ico icon)
    {
        float s = S; var r = it.Bounds;
        if (it.Hover > 0.01f)
            using (var p = Gfx.RoundRect(r, 9 * s)) using (var b = new SolidBrush(Theme.A(Theme.SurfaceHi, it.Hover)))
                g.FillPath(b, p);
        float iconSize = 16 * s;
        Icons.Draw(g, icon, new RectangleF(r.X + (r.Width - iconSize) / 2, r.Y + (r.Height - iconSize) / 2, iconSize, iconSize),
            Theme.Lerp(Theme.TextFaint, Theme.Text, it.Hover), 1.75f);
    }

    void PaintButton(Graphics g, UiItem it, string text, bool primary, bool link)
    {
        float s = S;
        var r = it.Bounds;
        // A button counts as pressed while the Surface reports it as the pressed item.
        bool press = _s.Pressed == it;
        using var path = Gfx.RoundRect(r, 10 * s);
        Color fg;
        // The enabled primary button gets a shadow that grows with hover and an accent fill; when
        // disabled it is flat grey with faint text.
        if (primary)
        {
            if (it.Enabled)
            {
                Theme.Shadow(g, r, 10 * s, (6 + 6 * it.Hover) * s, 70);
                using var fill = Theme.AccentBrush(r, press ? 0 : it.Hover * 0.12f);
                g.FillPath(fill, path);
                fg = Color.White;
            }
            else
            {
                using var fill = new SolidBrush(Theme.Lerp(Theme.SurfaceHi, Theme.Border, 0.7f));
                g.FillPath(fill, path);
                fg = Theme.TextFaint;
            }
        }
        else
        {
            // Link-style buttons have no border and only show a fill on hover or press.
            if (!link) { using var edge = new Pen(Theme.Border, 1f); g.DrawPath(edge, path); }
            if (it.Hover > 0.01f || press)
                using (var fill = new SolidBrush(Theme.A(Theme.SurfaceHi, press ? 1 : it.Hover)))
                    g.FillPath(fill, path);
            fg = link ? Theme.Lerp(Theme.TextDim, Theme.Text, it.Hover) : Theme.Text;
        }
        using var b = new SolidBrush(fg);
        g.DrawString(text, Theme.Font(13 * s, true), b, r, Theme.Center);
    }

    void StartRecording(int i)
    {
        _recording = i;
        // Reads modifiers already held when the click lands, so they show as keycaps at once.
        _liveMods = CurrentMods(Keys.None);
        _recordError = null;
        // Focuses the Surface; KeyPreview still routes its keys to the form's handlers.
        _s.Focus();
        _s.Invalidate();
    }

    void StopRecording() { _recording = -1; _recordError = null; _s.Invalidate(); }

    /// <summary>Ctrl/Alt/Shift are seen here only while a WM_KEYDOWN carries the modifier in the
    /// flags; Win arrives stripped out. Fall back to live key state so every case works.</summary>
    static uint CurrentMods(Keys modifierFlags)
    {
        // A modifier counts as down if either the live keyboard state or the message's flags
        // report it.
        bool IsDown(Keys k) => (Control.ModifierKeys & k) != 0 || (modifierFlags & k) != 0;
        uint m = 0;
        if (IsDown(Keys.Control)) m |= HotkeySpec.MOD_CONTROL;
        if (IsDown(Keys.Alt)) m |= HotkeySpec.MOD_ALT;
        if (IsDown(Keys.Shift)) m |= HotkeySpec.MOD_SHIFT;
        // Windows keys are read from the left and right VK_LWIN/VK_RWIN key states; the high bit
        // set means pressed.
        if ((Native.GetKeyState(0x5B) & 0x8000) != 0 || (Native.GetKeyState(0x5C) & 0x8000) != 0) m |= HotkeySpec.MOD_WIN;
        return m;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // When idle: Esc closes, and Enter saves only if saving is allowed; everything else gets
        // default handling.
        if (_recording < 0)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            if (keyData == Keys.Enter && CanSave) { SaveAndClose(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        var key = keyData & Keys.KeyCode;
        uint mods = CurrentMods(keyData & Keys.Modifiers);

        // A lone modifier only updates the displayed keycaps, and recording keeps waiting for a
        // non-modifier key.
        if (HotkeySpec.IsModifierKey(key))
        {
            _liveMods = mods;
            _s.Invalidate();
            return true;
        }
        // Only a bare Esc cancels and leaves the slot unchanged; with a modifier, such as
        // Ctrl+Esc, it falls through to Accept as a chord.
        if (mods == 0 && key == Keys.Escape) { StopRecording(); return true; }
        // The `or` pattern binds to `key`, so a bare Backspace or Delete switches the slot off.
        if (mods == 0 && key is Keys.Back or Keys.Delete)
        {
            _specs[_recording] = null;
            StopRecording();
            ValidateAll();
            return true;
        }
        // Every other key is offered as a chord, and returning true keeps it from reaching buttons
        // or menus.
        Accept(new HotkeySpec(mods, key));
        return true;
    }

    /// <summary>Mono's DoEvents dispatches keys without ProcessCmdKey; the key preview still
    /// sees them, so they take the same way.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        var msg = new Message();
        // A key this handler reports as handled is marked Handled, so it is not processed again.
        if (ProcessCmdKey(ref msg, e.KeyData)) e.Handled = true;
        else base.OnKeyDown(e);
    }

    /// <summary>PrintScreen arrives only as a key-up, so it is taken here.</summary>
    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Key-ups matter only while recording.
        if (_recording < 0) return;
        if (e.KeyCode == Keys.PrintScreen)
        {
            Accept(new HotkeySpec(CurrentMods(e.Modifiers), Keys.PrintScreen));
            return;
        }
        // Any other key-up re-reads the modifiers, so releasing one removes its keycap.
        _liveMods = CurrentMods(Keys.None);
        _s.Invalidate();
    }

    /// <summary>While a chord is being recorded, Alt must not open the window menu.</summary>
    protected override void WndProc(ref Message m)
    {
        // Drops WM_SYSCOMMAND with SC_KEYMENU (low four bits masked) only while recording, so Alt
        // chords can be captured.
        if (_recording >= 0 && m.Msg == 0x0112 && ((int)m.WParam & 0xFFF0) == 0xF100 /* SC_KEYMENU, Alt held */)
            return;
        base.WndProc(ref m);
    }

    void Accept(HotkeySpec spec)
    {
        string? why = HotkeySpec.Problem(spec);
        // On a rejected chord, recording continues with the reason shown, so the user can press
        // another chord straight away.
        if (why is not null) { _recordError = why; _s.Invalidate(); return; }
        _specs[_recording] = spec;
        StopRecording();
        ValidateAll();
    }

    void ValidateAll()
    {
        for (int i = 0; i < Slots; i++)
        {
            var spec = _specs[i];
            if (spec is null) { _status[i] = (0, "Off"); continue; }
            // Searches only earlier slots, so the later slot of a duplicate pair gets the warning:
            // if slots 0 and 2 match, slot 2 reads "Same as the Capture shortcut" and slot 0 keeps
            // its own status.
            int dup = Array.FindIndex(_specs, 0, i, o => o == spec);
            if (dup >= 0) { _status[i] = (2, "Same as the " + Labels[dup] + " shortcut"); continue; }
            string? why = HotkeySpec.Problem(spec);
            if (why is not null) { _status[i] = (3, why); continue; }
            // A chord that passes every check but cannot be registered becomes a kind 2 warning.
            _status[i] = IsAvailable(spec) ? (1, i switch
            {
                AppSettings.RecordSlot => "Ready – records an area as a GIF",
                AppSettings.ClipboardSlot => "Ready – copies straight to the clipboard, no editor",
                _ => "Ready",
            }) : (2, "In use by Windows or another app");
        }
        _s.Invalidate();
    }

    bool IsAvailable(HotkeySpec spec)
    {
        // Without a handle nothing can be probed, so every chord counts as available.
        if (!IsHandleCreated) return true;
        // Tries to register the chord on this window under a fixed id; failure means it counts as
        // in use. On success it is released immediately, so the probe leaves nothing registered.
        if (!Native.RegisterHotKey(Handle, 47088, spec.Mods | 0x4000, (uint)spec.Key))
            return false;
        Native.UnregisterHotKey(Handle, 47088);
        return true;
    }

    void ResetDefaults()
    {
        // DefaultHotkeys is indexed up to Slots, so it must hold at least that many entries.
        for (int i = 0; i < Slots; i++) _specs[i] = AppSettings.DefaultHotkeys[i];
        StopRecording();
        ValidateAll();
    }

    void SaveAndClose()
    {
        // Repeats the CanSave check for every caller, including the button click.
        if (!CanSave) return;
        // Copies into a new array, so Result no longer shares storage with `_specs`.
        Result = [.. _specs];
        // Only this path sets OK; Cancel and Esc close without assigning Result.
        DialogResult = DialogResult.OK;
        Close();
    }

    // --- Self-test hooks ---------------------------------------------------

    internal void TestRecord(int i, uint mods, Keys key) { StartRecording(i); Accept(new HotkeySpec(mods, key)); }
    /// <summary>
    /// Overrides the modifiers read from the keyboard so tests can set the live keycaps directly.
    /// </summary>
    internal void TestStartRecording(int i, uint liveMods) { StartRecording(i); _liveMods = liveMods; _s.Invalidate(); }
    /// <summary>
    /// Formats the slot's spec, or "off", then " -&gt; " and the status text, plus any pending
    /// record error.
    /// </summary>
    internal string TestStatus(int i) => (_specs[i]?.ToString() ?? "off") + " -> " + _status[i].text + (_recordError is not null ? " | recordError: " + _recordError : "");
    internal bool TestSaveEnabled => CanSave;
}
