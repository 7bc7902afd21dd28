/*
 * Keeps the app alive as a tray icon with a context menu, global hotkeys and cross-process
 * signals, and routes each of them to a capture, clipboard, record, settings or exit action.
 * Hotkeys come from AppSettings: ApplyHotkeys registers every slot and maps each returned id to an
 * action in _hotkeyActions, which the HotkeyWindow's Pressed event looks up. A background thread
 * blocks on two named events and marshals capture or quit back to the UI thread through the
 * invisible _invoker control. Construction order matters: the menu items and _icon must exist
 * before ApplyHotkeys writes their shortcut text and tooltip.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SnapMark;

/// <summary>Tray icon, right-click menu, global hotkeys.</summary>
internal sealed class TrayContext : ApplicationContext
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Shared with Installer.RunValueName, so the Run entry this class reads, writes and deletes is
    /// the one that name gives.
    /// </summary>
    static string RunValue => Installer.RunValueName;

    readonly NotifyIcon _icon;
    readonly HotkeyWindow _hotkeys;
    readonly Control _invoker;
    readonly EventWaitHandle _signal;   // another launch signals this: "take a screenshot"
    readonly EventWaitHandle _exitSignal; // another launch signals this: "quit"
    readonly ToolStripMenuItem _startup;
    readonly ToolStripMenuItem _captureItem;   // the main capture action / lead hotkey
    readonly ToolStripMenuItem _clipboardItem; // capture straight to clipboard
    readonly ToolStripMenuItem _recordItem;    // record a region to GIF
    /// <summary>
    /// Maps the id returned by HotkeyWindow.Register to its action; cleared and rebuilt on every
    /// ApplyHotkeys call.
    /// </summary>
    readonly Dictionary<int, Action> _hotkeyActions = new();
    /// <summary>
    /// Drives the delayed capture; OnDelay stops it on its first tick, so each countdown fires
    /// once.
    /// </summary>
    readonly System.Windows.Forms.Timer _delay;
    readonly AppSettings _settings;
    SettingsForm? _settingsForm;
    /// <summary>
    /// Volatile because the signal thread reads it while the UI thread sets it in ExitThreadCore.
    /// </summary>
    volatile bool _exiting;
    /// <summary>
    /// The registered capture hotkeys joined with " or ", or empty when none registered; the
    /// startup balloon chooses its wording from this.
    /// </summary>
    public string HotkeyText { get; private set; } = "";

    public TrayContext(EventWaitHandle signal, EventWaitHandle exitSignal)
    {
        _signal = signal;
        _exitSignal = exitSignal;
        _settings = AppSettings.Load();
        _delay = new System.Windows.Forms.Timer();
        // An invisible control on this (UI) thread, used only to marshal hotkey
        // presses and tray clicks back onto the UI thread.
        _invoker = new Control();
        // BeginInvoke from the signal thread needs a window handle, so the handle is created here
        // on the UI thread.
        _invoker.CreateControl(); // force the handle to be created
        _hotkeys = new HotkeyWindow();
        _hotkeys.Pressed += id =>
        {
            // Ids missing from the map, such as ones left over from before a re-registration, are
            // ignored.
            if (_hotkeyActions.TryGetValue(id, out var action)) action();
        };

        var menu = new ContextMenuStrip
        {
            Renderer = new MenuRenderer(),
            ShowCheckMargin = false,
            ShowImageMargin = true,
            Padding = new Padding(4, 6, 4, 6),
        };
        // Only the size needs scaling — the renderer scales its own margin, padding and corner radius.
        float ms = menu.DeviceDpi / 96f;
        // For example, at 144 DPI ms is 1.5, giving a 20.25-point font and 27×27 menu images.
        menu.Font = Theme.Font(13.5f * ms);
        menu.ImageScalingSize = new Size((int)(18 * ms), (int)(18 * ms));
        // item → the icon to re-tint it with whenever the menu opens
        var iconItems = new List<(ToolStripMenuItem Item, Ico Icon)>();
        // Items appear in the order Add is called; items given an icon are remembered so Opening
        // can redraw them.
        ToolStripMenuItem Add(string text, Ico? icon, Action click)
        {
            var item = new ToolStripMenuItem(text, null, (_, _) => click())
            { Padding = new Padding(2, (int)(5 * ms), 2, (int)(5 * ms)) };
            if (icon is { } ic) iconItems.Add((item, ic));
            menu.Items.Add(item);
            return item;
        }
        _captureItem = Add("Capture", Ico.Camera, () => Capture(0));
        _captureItem.Font = Theme.Font(13.5f * ms, bold: true);
        _clipboardItem = Add("Capture to clipboard", Ico.Copy, CaptureToClipboard);
        _recordItem = Add("Record area…", Ico.Record, Recording.Toggle);
        // Keeps the record item's label in step with whether a recording is running.
        Recording.StateChanged += () => _recordItem.Text = Recording.IsActive ? "Stop recording" : "Record area…";
        Add("Capture in 3 seconds", Ico.Timer, () => Capture(3));
        Add("Edit image from clipboard", Ico.Clipboard, EditClipboard);
        Add("Open image…", Ico.Image, OpenImage);
        menu.Items.Add(new ToolStripSeparator());
        Add("Open captures folder", Ico.Folder, () =>
        {
            Directory.CreateDirectory(EditorForm.CapturesFolder);
            // The folder path is quoted so a path containing spaces reaches Explorer as one
            // argument.
            Process.Start("explorer.exe", $"\"{EditorForm.CapturesFolder}\"");
        });
        Add("Keyboard shortcuts…", Ico.Keyboard, OpenSettings);
        _startup = Add("Start with Windows", Ico.Check, ToggleStartup);
        menu.Items.Add(new ToolStripSeparator());
        Add("Exit", Ico.Close, ExitThread);
        menu.Opening += (_, _) =>
        {
            // Startup state is read from the registry on every open, so the label and colour match
            // even after an outside change.
            bool on = IsStartupEnabled();
            foreach (var (item, icon) in iconItems)
            {
                // The startup item gets the accent colour when enabled and a faded text colour
                // when not; every other item uses the dim text colour.
                Color c = item == _startup ? (on ? Theme.Accent : Theme.Lerp(Theme.TextFaint, Theme.Surface, 0.4f)) : Theme.TextDim;
                var old = item.Image;
                item.Image = Icons.Bitmap(icon, menu.ImageScalingSize.Width, c);
                // The previous bitmap is disposed after its replacement is assigned, so each open
                // doesn't leak one image per item.
                old?.Dispose();
            }
            _startup.Text = on ? "Start with Windows  ·  On" : "Start with Windows  ·  Off";
        };

        _icon = new NotifyIcon
        {
            Icon = AppIcon.Get(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Only the left button captures; the right button is left to show the context menu.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Capture(0); };

        // Runs after _icon and the menu items exist, because it sets their tooltip and shortcut
        // text.
        ApplyHotkeys();
        _icon.ShowBalloonTip(4000, "SnapMark is running",
            HotkeyText.Length > 0
                ? $"Press {HotkeyText} (or click this tray icon) to take a screenshot."
                : "Click this tray icon to take a screenshot. Set a shortcut under Keyboard shortcuts…",
            ToolTipIcon.Info);

        // Sit blocked on two named events so a second launch triggers a capture or a quit.
        new Thread(() =>
        {
            // WaitAny returns the index of the signalled handle: 0 means capture, 1 means quit.
            var handles = new[] { _signal, _exitSignal };
            while (true)
            {
                int which = WaitHandle.WaitAny(handles);
                // ExitThreadCore sets _exiting before setting _signal, so that wake-up ends the
                // thread instead of starting a capture.
                if (_exiting) return;
                if (which != 0) { _invoker.BeginInvoke(() => ExitThread()); return; }
                // Capture requests keep the loop running; only the exit signal or _exiting ends
                // it.
                _invoker.BeginInvoke(() => Capture(0));
            }
        }) { IsBackground = true, Name = "SnapMark signal" }.Start();
    }

    /// <summary>(Re)registers all the configured shortcuts, refreshes the tray tooltip
    /// and the menu items, and balloons any that couldn't be registered.</summary>
    void ApplyHotkeys()
    {
        // Old registrations are released first, so re-applying doesn't leave stale ids or keys
        // held.
        _hotkeys.UnregisterAll();
        _hotkeyActions.Clear();
        var captureTexts = new List<string>();
        var failed = new List<string>();
        string? clipboardText = null;
        string? recordText = null;
        // The slot index picks the action: ClipboardSlot and RecordSlot get their own actions, any
        // other non-null slot captures, and null slots are skipped.
        for (int i = 0; i < _settings.Hotkeys.Length; i++)
        {
            var h = _settings.Hotkeys[i];
            if (h == null) continue;
            int id = _hotkeys.Register(h.Mods, h.Key);
            // An id of 0 is treated as a failed registration; that key is collected for the
            // warning balloon and gets no action.
            if (id == 0) { failed.Add(h.ToString()); continue; }
            if (i == AppSettings.ClipboardSlot) { _hotkeyActions[id] = CaptureToClipboard; clipboardText = h.ToString(); }
            else if (i == AppSettings.RecordSlot) { _hotkeyActions[id] = Recording.Toggle; recordText = h.ToString(); }
            else { _hotkeyActions[id] = () => Capture(0); captureTexts.Add(h.ToString()); }
        }
        _clipboardItem.ShortcutKeyDisplayString = clipboardText;
        _recordItem.ShortcutKeyDisplayString = recordText;

        HotkeyText = string.Join(" or ", captureTexts);
        string tip = captureTexts.Count > 0 ? $"SnapMark — {HotkeyText} to capture" : "SnapMark — click to capture";
        // The tooltip is cut to 63 characters at most; a 70-character tip keeps its first 63.
        _icon.Text = tip.Length > 63 ? tip[..63] : tip;
        // Shows only the first capture hotkey on the menu item, and clears it when there are none.
        _captureItem.ShortcutKeyDisplayString = captureTexts.FirstOrDefault();

        Log($"hotkeys registered: {(captureTexts.Count > 0 ? HotkeyText : "none")}; clipboard: {clipboardText ?? "none"}; record: {recordText ?? "none"}" + (failed.Count > 0 ? "; FAILED: " + string.Join(", ", failed) : ""));

        // No warning is shown while the app is shutting down.
        if (failed.Count > 0 && !_exiting)
            _icon.ShowBalloonTip(5000, "Shortcut unavailable",
                string.Join(" and ", failed) + " is already used by Windows or another app. Pick another under Keyboard shortcuts…", ToolTipIcon.Warning);
    }

    /// <summary>The keyboard-shortcuts editor, as a modeless window. While it is open the
    /// global hotkeys are released so the capture keys can be recorded; closing restores them.</summary>
    void OpenSettings()
    {
        // Only one settings window exists at a time; a second request brings the existing one
        // forward.
        if (_settingsForm != null) { _settingsForm.Activate(); return; }
        _hotkeys.UnregisterAll();
        _settingsForm = new SettingsForm(_settings.Hotkeys);
        _settingsForm.FormClosed += (_, _) =>
        {
            // Settings change only on OK with a non-null Result; if saving fails, the new hotkeys
            // are still applied for this session.
            if (_settingsForm.DialogResult == DialogResult.OK && _settingsForm.Result != null)
            {
                _settings.Hotkeys = _settingsForm.Result;
                try { _settings.Save(); }
                catch (Exception e) { MessageBox.Show("Couldn't save settings:\n\n" + e.Message, "SnapMark", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
            _settingsForm.Dispose();
            _settingsForm = null;
            // Runs whether the dialog was accepted or cancelled, restoring the hotkeys released
            // before it opened.
            ApplyHotkeys();
        };
        _settingsForm.Show();
        _settingsForm.Activate();
        Native.SetForegroundWindow(_settingsForm.Handle);
    }

    /// <summary>Appended to log.txt in the local application data folder.</summary>
    static void Log(string line)
    {
        try
        {
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SnapMark");
            System.IO.Directory.CreateDirectory(dir);
            // Each line starts with a sortable local timestamp ("s" format) followed by the
            // message.
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "log.txt"), $"{DateTime.Now:s} {line}{Environment.NewLine}");
        }
        catch { /* logging is best-effort */ }
    }

    public void Capture(int delaySeconds = 0)
    {
        // While a capture is running, new requests are dropped instead of queued.
        if (CaptureSession.IsActive) return;     // a capture is already in progress
        if (delaySeconds <= 0)
        {
            CaptureSession.Begin(OpenEditor);
        }
        else
        {
            // Stopping and restarting makes a second delayed request reset the countdown; 3
            // seconds becomes a 3000 ms interval.
            _delay.Stop();
            _delay.Interval = delaySeconds * 1000;
            // Removing the handler before adding it keeps exactly one OnDelay subscription however
            // often this runs.
            _delay.Tick -= OnDelay;
            _delay.Tick += OnDelay;
            _delay.Start();
        }
    }

    // -------- image sources (editor / clipboard / file) --------

    /// <summary>Captures the screen and puts it straight on the clipboard, with a toast
    /// you can click to open it in the editor.</summary>
    public void CaptureToClipboard()
    {
        if (CaptureSession.IsActive) return;
        // The callback copies the bitmap to the clipboard, logs the outcome and shows a toast that
        // can open the same bitmap in the editor.
        CaptureSession.Begin(bmp =>
        {
            bool ok = ClipboardImage.TryCopy(bmp, out string details);
            Log(ok ? $"clipboard capture {bmp.Width}x{bmp.Height}" : "clipboard capture failed: " + details);
            QuickToast.ShowFor(bmp, ok, details, OpenEditor);
        }, clipboardMode: true);
    }

    private void OnDelay(object? sender, EventArgs e)
    {
        _delay.Stop();
        CaptureSession.Begin(OpenEditor);
    }

    internal static void OpenEditor(Bitmap bmp)
    {
        var form = new EditorForm(bmp);
        form.Show();
        form.Activate();
        Native.SetForegroundWindow(form.Handle);
    }

    static void EditClipboard()
    {
        // Mono reports an image that GetImage can't read back: that counts as none.
        using var img = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
        if (img == null)
        {
            MessageBox.Show("There's no image on the clipboard.", "SnapMark", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Gfx.Crop is given the image's full bounds and Format32bppArgb, so the editor receives a
        // 32-bit ARGB bitmap of the whole clipboard image.
        OpenEditor(Gfx.Crop(new Bitmap(img), new Rectangle(0, 0, img.Width, img.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb));
    }

    static void OpenImage()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*",
            InitialDirectory = Directory.Exists(EditorForm.CapturesFolder) ? EditorForm.CapturesFolder : null,
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        try
        {
            // Image.FromFile keeps the file locked until the image is disposed; the editor gets
            // the Crop result, so the source can be disposed here.
            using var src = (Bitmap)System.Drawing.Image.FromFile(dlg.FileName);
            OpenEditor(Gfx.Crop(src, new Rectangle(0, 0, src.Width, src.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb));
        }
        catch (Exception e)
        {
            MessageBox.Show("Couldn't open that image:\n\n" + e.Message, "SnapMark", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // -------- Start with Windows --------

    /// <summary>Whether SnapMark is registered to launch at sign-in.</summary>
    static bool IsStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Counts as enabled only when the Run value exists and holds a string.
        return key?.GetValue(RunValue) is string;
    }

    void ToggleStartup()
    {
        // CreateSubKey opens the Run key writable, creating it if it is missing.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey); // writable = add/remove
        if (IsStartupEnabled()) key.DeleteValue(RunValue, throwOnMissingValue: false);
        else key.SetValue(RunValue, "\"" + Application.ExecutablePath + "\"");
    }

    protected override void ExitThreadCore()
    {
        // The flag must be set before _signal so the worker thread sees it when it wakes.
        _exiting = true;
        _signal.Set();   // kick the worker thread so it exits
        _icon.Visible = false;
        _icon.Dispose();
        // Disposing the hotkey window releases the global hotkeys before the message loop ends.
        _hotkeys.Dispose();
        base.ExitThreadCore();
    }
}
