/*
 * Runs a scripted pass over the app's windows and helpers with no user input. Each step drives a
 * form or component through its test hooks, records PASS or FAIL lines through the local Check,
 * and saves PNG stills into dir. All steps share one log, the output folder and the theme read at
 * the start, which is restored with Theme.Force between sections because several steps force dark
 * or light. Sample and Noisy build the input bitmaps, and Pixels flattens bitmaps for exact
 * comparison. An exception ends the sequence but is logged, and result.txt is still written
 * afterwards.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace SnapMark;

/// <summary>
/// A non-interactive smoke test. It exercises the editor (draw tools, undo/redo, crop,
/// flatten), the full-screen overlay, the settings round-trip, GIF encoding, screen
/// recording, the installer and the tray menu, and writes screenshots of both themes.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Expects to run on a UI thread with an interactive desktop, because screenshots use
    /// CopyFromScreen and some steps inject real keystrokes. Every result goes to dir/result.txt
    /// and the PNG and GIF files beside it; nothing is returned or thrown.
    /// </summary>
    public static void Run(string dir)
    {
        // Lets queued window messages (painting, timers, input) run between steps. Each round
        // sleeps 25 ms, so Pump(8) waits at least about 200 ms.
        void Pump(int n)
        {
            // DoEvents comes before the sleep, so messages posted by the previous step are handled
            // in the first round.
            for (int i = 0; i < n; i++) { Application.DoEvents(); Thread.Sleep(25); }
        }
        // Creates the output folder first, because every later step writes into it.
        Directory.CreateDirectory(dir);
        var log = new System.Text.StringBuilder();
        // A failed check only writes a FAIL line and never throws, so one failing step does not
        // stop the ones after it.
        void Check(bool ok, string what) => log.AppendLine((ok ? "PASS " : "FAIL ") + what);

        // An exception anywhere below skips the remaining sections. The catch logs it, and
        // result.txt is still written after the try.
        try
        {
            var ed = new EditorForm(Sample(1000, 620)) { AutoSaveOnClose = false };

            // Copies the editor's on-screen rectangle, so it captures whatever is painted there.
            // That is why the editor is made TopMost and pumped before each shot.
            void Shot(string name)
            {
                var b = ed.Bounds;
                using var bmp = new Bitmap(b.Width, b.Height);
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                bmp.Save(Path.Combine(dir, name), ImageFormat.Png);
            }

            // Draw one of each.
            ed.Drag(Tool.Box, new PointF(40, 128), new PointF(300, 180), new PointF(470, 232));
            // The arrow is dragged through three points ending at (490, 215), just below and right
            // of the box drawn before it.
            ed.Drag(Tool.Arrow, new PointF(720, 380), new PointF(600, 300), new PointF(490, 215));
            ed.Drag(Tool.Highlight, new PointF(40, 300), new PointF(470, 330));
            // This blur rectangle covers the text that Sample draws at (610, 135).
            ed.Drag(Tool.Blur, new PointF(600, 120), new PointF(960, 170));
            ed.Drag(Tool.Ellipse, new PointF(780, 520), new PointF(965, 600));
            ed.Drag(Tool.Pen, new PointF(60, 560), new PointF(90, 540), new PointF(130, 575), new PointF(170, 545), new PointF(210, 570));
            // Each Step drag is a single point, a click that places one numbered marker. The two
            // markers sit beside the box and the highlight at y 128 and 300.
            ed.Drag(Tool.Step, new PointF(30, 128));
            ed.Drag(Tool.Step, new PointF(30, 300));
            ed.Drag(Tool.Line, new PointF(520, 600), new PointF(760, 600));
            ed.SetTool(Tool.Text);
            // A text annotation is added through the edit hooks rather than a drag: begin at a
            // point, set the text, then commit.
            ed.BeginTextEdit(null, new PointF(500, 390));
            ed.SetEditingText("Click Export first");
            ed.CommitText(false);
            // Ten annotations are expected: Box, Arrow, Highlight, Blur, Ellipse, Pen, two Steps,
            // Line and the committed Text.
            Check(ed.AnnotationCount == 10, $"10 annotations drawn (got {ed.AnnotationCount})");

            // Undo should drop the count from 10 to 9, and redo should bring it back to 10.
            ed.TestUndo();
            Check(ed.AnnotationCount == 9, "undo removes last");
            ed.TestRedo();
            Check(ed.AnnotationCount == 10, "redo restores");

            // Select one (click it) and clear the selection without deleting.
            ed.Drag(Tool.Select, new PointF(40, 180), new PointF(45, 180), new PointF(50, 180));
            // This clears the selection made by the small Select drag over the box's bottom edge.
            // The annotation count is not checked again, so the drag must not delete anything.
            ed.TestDeselect();

            // Flatten preview + crop + undo.
            using (var f = ed.Flatten()) f.Save(Path.Combine(dir, "flat.png"), ImageFormat.Png);
            // The crop runs from (20, 100) to (980, 610), so the image should become 980 − 20 =
            // 960 wide and 610 − 100 = 510 high. Undo must restore the original 1000×620.
            ed.Drag(Tool.Crop, new PointF(20, 100), new PointF(980, 610));
            Check(ed.ImageSize == new Size(960, 510), $"crop to 960×510 (got {ed.ImageSize.Width}×{ed.ImageSize.Height})");
            ed.TestUndo();
            Check(ed.ImageSize == new Size(1000, 620), "undo crop");

            // Render with a selected arrow and a toast showing, in both themes.
            ed.TopMost = true;
            // The editor only appears on screen now, because the drawing, undo and crop steps
            // above go through hooks that do not need a visible window.
            ed.Show();
            // Stores the system theme so that every section forcing a theme can put it back.
            bool savedDark = Theme.IsDark;
            // The dark pass runs first and the light pass second. Each pass re-selects the last
            // annotation and raises the toast, so both screenshots show the same state.
            foreach (bool dark in new[] { true, false })
            {
                Theme.Force(dark);
                ed.SetTool(Tool.Arrow);
                ed.TestSelectLast();
                ed.TestToast("Copied to clipboard — paste it anywhere");
                // Log how long each pump step takes while the toast is up.
                log.AppendLine("paint timings: " + ed.TestPaintTimings());
                // The toast state is logged right after it is raised and again just before the
                // screenshot, so the log shows whether it stayed up while the pump ran.
                log.AppendLine("toast right after Toast(): " + ed.TestToastState);
                var sw = Stopwatch.StartNew();
                var durations = new List<string>();
                // Six hand-written pump rounds time DoEvents and the 25 ms sleep separately. Each
                // entry is logged as "doEventsMs/sleepMs", rounded to whole milliseconds.
                for (int i = 0; i < 6; i++)
                {
                    sw.Restart();
                    Application.DoEvents();
                    double doEventsMs = sw.Elapsed.TotalMilliseconds;
                    sw.Restart();
                    Thread.Sleep(25);
                    double sleepMs = sw.Elapsed.TotalMilliseconds;
                    durations.Add($"{doEventsMs:0}/{sleepMs:0}");
                }
                log.AppendLine("pump doEvents/sleep ms: " + string.Join(" ", durations));
                log.AppendLine("toast before screenshot:  " + ed.TestToastState);
                Shot(dark ? "editor-dark.png" : "editor-light.png");
            }
            // Restores the stored theme before the editor is closed and the next section starts.
            Theme.Force(savedDark);
            log.AppendLine($"editor bounds {ed.Bounds}  dpi {ed.DeviceDpi}  systemDark {savedDark}");
            ed.Close();

            // ---- Overlay: hover highlight and a drag. ----
            {
                // The overlay is tested off-screen. The session renders into a bitmap the size of
                // a fake 2000×1240 screenshot, so no real screen is captured.
                var shotRect = new Rectangle(0, 0, 2000, 1240);
                var windows = new List<Rectangle> { new(30, 110, 450, 140) };
                // One fake window rectangle is passed in. The callback is empty, so finishing a
                // capture here does nothing.
                var session = new CaptureSession(Sample(2000, 1240), shotRect, windows, _ => { });
                using var ov = new OverlayForm(session, shotRect);
                using var buf = new Bitmap(2000, 1240);
                session.Cursor = new Point(250, 170);
                // Hovering the fake window while the cursor sits inside it at (250, 170) gives the
                // window-highlight state.
                session.Hover = windows[0];
                using (var g = Graphics.FromImage(buf)) session.Render(g, ov);
                buf.Save(Path.Combine(dir, "overlay-hover.png"), ImageFormat.Png);
                // A drag from (560, 100) to (980, 260) is a 420×160 selection, with the cursor at
                // its bottom-right corner as it would be mid-drag.
                session.Dragging = true;
                session.Selection = Rectangle.FromLTRB(560, 100, 980, 260);
                session.Cursor = new Point(980, 260);
                // The same buffer is reused for the second render and saved under a new name.
                using (var g = Graphics.FromImage(buf)) session.Render(g, ov);
                buf.Save(Path.Combine(dir, "overlay-drag.png"), ImageFormat.Png);
            }

            // ---- Settings round-trip ----
            AppSettings.PathOverride = Path.Combine(dir, "settings-test.json");
            // Two slots are saved: Ctrl+Alt+K, and an empty slot stored as null. The round-trip
            // passes only if the first slot compares equal after loading and the second is still
            // null.
            var saved = new AppSettings { Hotkeys = new[] { new HotkeySpec(HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_ALT, Keys.K), null } };
            saved.Save();
            var loaded = AppSettings.Load();
            bool rt = loaded.Hotkeys[0] == saved.Hotkeys[0] && loaded.Hotkeys[1] == null;
            Check(rt, $"settings round-trip ({loaded.Hotkeys[0]}, {loaded.Hotkeys[1]?.ToString() ?? "off"})");
            // Clears the override so later code does not keep writing to the test file. The
            // legacy-settings section sets it again.
            AppSettings.PathOverride = null;
            // Problem returns null when a chord is acceptable and a non-null value when it is
            // rejected. Shift+A and a bare letter are rejected, while F9, PrtScn and Ctrl+Shift+4
            // are accepted.
            Check(HotkeySpec.Problem(new HotkeySpec(HotkeySpec.MOD_SHIFT, Keys.A)) != null, "Shift+A rejected");
            Check(HotkeySpec.Problem(new HotkeySpec(0, Keys.K)) != null, "plain K rejected");
            Check(HotkeySpec.Problem(new HotkeySpec(0, Keys.F9)) == null, "plain F9 allowed");
            Check(HotkeySpec.Problem(new HotkeySpec(0, Keys.PrintScreen)) == null, "PrtScn allowed");
            Check(HotkeySpec.Problem(new HotkeySpec(HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_SHIFT, Keys.D4)) == null, "Ctrl+Shift+4 allowed");
            // The display text uses the order Win, then Shift, then the key, and shows Oemcomma as
            // ",".
            Check(new HotkeySpec(HotkeySpec.MOD_WIN | HotkeySpec.MOD_SHIFT, Keys.Oemcomma).ToString() == "Win+Shift+,", "display text Win+Shift+,");

            // Is another program already holding a chord? The window must say so, and that
            // chord must not be savable.
            using (var holder = new Form())
            {
                // A throwaway form registers Ctrl+Alt+Shift+F11 under id 77, so the chord is held
                // by another window when the settings form checks it. If RegisterHotKey returns
                // false, held stays false and the check below fails.
                var taken = Keys.F11;
                uint takenMods = HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_ALT | HotkeySpec.MOD_SHIFT;
                bool held = Native.RegisterHotKey(holder.Handle, 77, takenMods, (uint)taken);
                foreach (bool dark in new[] { true, false })
                {
                    Theme.Force(dark);
                    // Slot 0 starts as F9 and slot 1 is empty. The duplicate test below relies on
                    // F9 being in slot 0.
                    var sf = new SettingsForm(new[] { new HotkeySpec(0, Keys.F9), null })
                    { TopMost = true };
                    using (sf)
                    {
                        sf.Show();
                        // Lets the form lay out and paint before status texts are read.
                        Pump(8);
                        sf.TestRecord(1, takenMods, taken);
                        log.AppendLine($"[{(dark ? "dark" : "light")}] slot0: {sf.TestStatus(0)} ; slot1: {sf.TestStatus(1)} ; saveEnabled={sf.TestSaveEnabled}");
                        // Assertions run only in the dark pass. The light pass repeats the same
                        // steps just for logging and screenshots.
                        if (dark)
                        {
                            Check(held && sf.TestStatus(1).Contains("In use") && !sf.TestSaveEnabled,
                                "chord held by another app shows as taken and blocks Save");
                        }

                        // Ctrl+Alt+K is free, so slot 1 should end in "Ready" with Save enabled.
                        // Recording F9 next copies slot 0, and the status should contain "Same
                        // as".
                        sf.TestRecord(1, HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_ALT, Keys.K);
                        if (dark) Check(sf.TestStatus(1).EndsWith("Ready") && sf.TestSaveEnabled, "free chord Ctrl+Alt+K is Ready");
                        sf.TestRecord(1, 0, Keys.F9);
                        if (dark) Check(sf.TestStatus(1).Contains("Same as"), "duplicate detected");
                        // Slot 1 is set back to a free chord before the screenshot. Slot 0 is then
                        // left mid-recording with Ctrl+Shift passed as modifiers, so the still
                        // shows the recording state.
                        sf.TestRecord(1, HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_ALT, Keys.K);
                        sf.TestStartRecording(0, HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_SHIFT);
                        Pump(10);
                        var fb = sf.Bounds;
                        using (var bmp = new Bitmap(fb.Width, fb.Height))
                        {
                            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(fb.Location, Point.Empty, fb.Size);
                            bmp.Save(Path.Combine(dir, dark ? "settings-dark.png" : "settings-light.png"), ImageFormat.Png);
                        }
                        // Recording Shift+A warns about capitals.
                        sf.TestRecord(0, HotkeySpec.MOD_SHIFT, Keys.A);
                        // Shift+A was just recorded into slot 0, and its status should mention
                        // block capitals. The second screenshot captures that warning.
                        if (dark)
                            Check(sf.TestStatus(0).Contains("block capitals"), "recording Shift+A shows the capitals warning");
                        Pump(6);
                        var eb = sf.Bounds;
                        using (var bmp = new Bitmap(eb.Width, eb.Height))
                        {
                            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(eb.Location, Point.Empty, eb.Size);
                            bmp.Save(Path.Combine(dir, dark ? "settings-dark-error.png" : "settings-light-error.png"), ImageFormat.Png);
                        }
                        sf.Close();
                    }
                }
                // Releases the chord only if it was registered, and before the holder form is
                // disposed.
                if (held) Native.UnregisterHotKey(holder.Handle, 77);
            }

            // Recording with real keystrokes.
            {
                // Both slots start empty here, which is what the real-keystroke steps need.
                var full = new SettingsForm(new HotkeySpec[2]);
                full.TopMost = true;
                using (full)
                {
                    full.Show();
                    full.Activate();
                    // keybd_event sends input to whichever window has focus, so the form is
                    // activated and brought to the foreground before any key is sent.
                    Native.SetForegroundWindow(full.Handle);
                    Pump(8);
                    // Slot 1 is recorded with no modifiers pre-set. Pump(4) lets recording mode
                    // take effect before keys arrive.
                    full.TestStartRecording(1, 0);
                    Pump(4);
                    // The modifiers are pressed first and the main key last, then released in
                    // reverse order, the way a person types the chord. The log and check name the
                    // result Ctrl+Alt+Shift+F10.
                    Key(0x11, false); Key(0x12, false); Key(0x10, false); Key(0x79, false);
                    Key(0x79, true); Key(0x10, true); Key(0x12, true); Key(0x11, true);
                    Pump(8);
                    log.AppendLine("real keys Ctrl+Alt+Shift+F10 -> " + full.TestStatus(1));
                    Check(full.TestStatus(1).StartsWith("Ctrl+Alt+Shift+F10"), "real Ctrl+Alt+Shift+F10 recorded");

                    full.TestStartRecording(0, 0);
                    Pump(4);
                    // A Ctrl press around a PrtScn press and release, which the check expects to
                    // record as Ctrl+PrtScn in slot 0.
                    Key(0x11, false); Key(0x2C, false); Key(0x2C, true); Key(0x11, true);
                    Pump(8);
                    log.AppendLine("real keys Ctrl+PrtScn -> " + full.TestStatus(0));
                    Check(full.TestStatus(0).StartsWith("Ctrl+PrtScn"), "real Ctrl+PrtScn recorded");

                    full.TestStartRecording(0, 0);
                    Pump(4);
                    // While recording, a Backspace press and release should clear the slot, so its
                    // status starts with "off".
                    Key(0x08, false); Key(0x08, true);
                    Pump(6);
                    Check(full.TestStatus(0).StartsWith("off"), "Backspace turns a shortcut off");
                    full.Close();
                }
                // Put the theme back after the recording tests; the loops below force it again.
                Theme.Force(savedDark);

                // settings.json written by an older version has no entry for the new slot.
                AppSettings.PathOverride = Path.Combine(dir, "settings-legacy.json");
                // This simulates an older two-entry settings file. The check expects Load to widen
                // it to AppSettings.Slots, fill the clipboard and record slots with Shift+PrtScn
                // and Ctrl+Shift+PrtScn, and keep slot 1 empty.
                File.WriteAllText(AppSettings.PathOverride, "{\"Hotkeys\":[{\"Mods\":0,\"Key\":\"PrintScreen\"},null]}");
                var aged = AppSettings.Load();
                Check(aged.Hotkeys.Length == AppSettings.Slots
                      && aged.Hotkeys[AppSettings.ClipboardSlot] == new HotkeySpec(HotkeySpec.MOD_SHIFT, Keys.PrintScreen)
                      && aged.Hotkeys[AppSettings.RecordSlot] == new HotkeySpec(HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_SHIFT, Keys.PrintScreen)
                      && aged.Hotkeys[1] == null,
                    "older 2-shortcut settings gain Shift+PrtScn and Ctrl+Shift+PrtScn ("
                    + string.Join(", ", aged.Hotkeys.Select(h => h?.ToString() ?? "off")) + ")");
                // …but a user who has turned the clipboard shortcut off keeps it off.
                File.WriteAllText(AppSettings.PathOverride, "{\"Hotkeys\":[{\"Mods\":0,\"Key\":\"PrintScreen\"},null,null]}");
                // With a three-entry file whose clipboard entry is explicitly null, the check
                // expects Load to leave that slot off. So an entry written as null must be told
                // apart from one that is missing.
                Check(AppSettings.Load().Hotkeys[AppSettings.ClipboardSlot] == null, "clipboard shortcut turned off stays off");
                AppSettings.PathOverride = null;

                Check(HotkeySpec.Problem(new HotkeySpec(HotkeySpec.MOD_SHIFT, Keys.PrintScreen)) == null, "Shift+PrtScn allowed");
                Check(new HotkeySpec(HotkeySpec.MOD_SHIFT, Keys.PrintScreen).ToString() == "Shift+PrtScn", "display text Shift+PrtScn");

                // The third shortcut: editable, and blocked from being the same as another one.
                foreach (bool dark in new[] { true, false })
                {
                    Theme.Force(dark);
                    // Three slots: F9, Ctrl+Alt+K and an empty clipboard slot. Recording F9 into
                    // the clipboard slot must be reported as the same as Capture.
                    var sf2 = new SettingsForm(new[] { new HotkeySpec(0, Keys.F9), new HotkeySpec(HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_ALT, Keys.K), null });
                    sf2.TopMost = true;
                    using (sf2)
                    {
                        sf2.Show();
                        Pump(8);
                        sf2.TestRecord(AppSettings.ClipboardSlot, 0, Keys.F9);
                        if (dark) Check(sf2.TestStatus(AppSettings.ClipboardSlot).Contains("Same as the Capture"), "clipboard slot duplicate of Capture detected");
                        // Ctrl+Alt+F12 clashes with neither other slot. Its status and Save state
                        // are logged for both themes rather than asserted.
                        sf2.TestRecord(AppSettings.ClipboardSlot, HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_ALT, Keys.F12);
                        log.AppendLine($"[{(dark ? "dark" : "light")}] clipboard slot: {sf2.TestStatus(AppSettings.ClipboardSlot)} ; save={sf2.TestSaveEnabled}");
                        Pump(8);
                        // ShotOf is a local function declared near the end of Run. Local functions
                        // can be called before their declaration.
                        ShotOf(sf2, dark ? "settings3-dark.png" : "settings3-light.png");
                        sf2.Close();

                        // The default shortcuts.
                        var defaults = new SettingsForm(AppSettings.DefaultHotkeys);
                        defaults.TopMost = true;
                        using (defaults)
                        {
                            defaults.Show();
                            Pump(10);
                            log.AppendLine($"[{(dark ? "dark" : "light")}] defaults: {defaults.TestStatus(0)} | {defaults.TestStatus(1)} | {defaults.TestStatus(2)}");
                            ShotOf(defaults, dark ? "settings-defaults-dark.png" : "settings-defaults-light.png");
                            defaults.Close();
                        }

                        // The toast, on success and on failure.
                        QuickToast.ShowFor(Sample(1000, 620), copiedToClipboard: true, error: null);
                        Pump(20);
                        // Current may be null if no toast is showing, so the screenshot is skipped
                        // rather than throwing.
                        if (QuickToast.Current != null) ShotOf(QuickToast.Current, dark ? "toast-dark.png" : "toast-light.png");
                        if (dark)
                            Check(QuickToast.Current != null && QuickToast.Current.Visible, "clipboard toast shows");
                        // A second toast, for the failure case with an error message, is raised
                        // while the first may still be up. Only the one held in Current afterwards
                        // is captured and closed.
                        QuickToast.ShowFor(Sample(400, 300), copiedToClipboard: false, error: "The clipboard is in use by another app");
                        Pump(20);
                        if (QuickToast.Current != null) ShotOf(QuickToast.Current, dark ? "toast-error-dark.png" : "toast-error-light.png");
                        QuickToast.Current?.Close();
                    }
                }
            }

            Theme.Force(savedDark);

            // ---- Overlay in clipboard mode ----
            {
                // A fresh session with no fake windows and ClipboardMode on. The hover rectangle
                // is set by hand so the render shows the clipboard-mode highlight.
                var shotRect = new Rectangle(0, 0, 2000, 1240);
                var session = new CaptureSession(Sample(2000, 1240), shotRect, new List<Rectangle>(), _ => { })
                {
                    ClipboardMode = true
                };
                using var ov = new OverlayForm(session, shotRect);
                using var buf = new Bitmap(2000, 1240);
                session.Cursor = new Point(1500, 700);
                session.Hover = new Rectangle(560, 100, 420, 160);
                using (var g = Graphics.FromImage(buf)) session.Render(g, ov);
                buf.Save(Path.Combine(dir, "overlay-clipboard.png"), ImageFormat.Png);
            }

            // ---- GIF round-trip ----
            {
                string path = Path.Combine(dir, "gif-exact.gif");
                // Three non-noisy frames are the background plus two solid rectangles shifted by
                // seed. With so few colours, each decoded frame must match its source pixel for
                // pixel.
                var orig = Enumerable.Range(0, 3).Select(i => SelfTest.Noisy(200, 160, i, noisy: false)).ToList();
                using (var fs = File.Create(path))
                {
                    var gif = new GifEncoder(fs, 200, 160);
                    // Pixels gives each frame as row-major ARGB ints, the form AddFrame takes
                    // here, with 100 passed as each frame's delay.
                    foreach (var b in orig) gif.AddFrame(Pixels(b), 100);
                    gif.Finish();
                }
                using (var img = Image.FromFile(path))
                {
                    // GDI+ stores GIF frames along a time dimension. Taking the first entry of
                    // FrameDimensionsList and counting along it gives the number of frames the
                    // decoder sees.
                    var dim = new FrameDimension(img.FrameDimensionsList[0]);
                    int n = img.GetFrameCount(dim);
                    Check(n == 3, $"GIF has 3 frames (decoder sees {n})");
                    // Math.Min keeps indexing inside both the decoded and original lists if the
                    // decoder sees fewer than three frames.
                    for (int i = 0; i < Math.Min(n, 3); i++)
                    {
                        img.SelectActiveFrame(dim, i);
                        // Building a Bitmap from the image after SelectActiveFrame copies just
                        // that frame, so each frame is compared on its own.
                        using var f = new Bitmap(img);
                        Check(Pixels(f).SequenceEqual(Pixels(orig[i])), $"GIF frame {i + 1} decodes pixel-exact");
                    }
                }

                // A noisy frame: random pixels from a 250-colour palette, so the LZW table
                // fills and resets many times.
                string noisyPath = Path.Combine(dir, "gif-noisy.gif");
                // At most 253 colours (250 palette entries, the background and two rectangle
                // colours) fit one 256-entry GIF palette, so the noisy frame should still decode
                // exactly.
                using (var noisyB = SelfTest.Noisy(600, 400, 1, noisy: true))
                {
                    try
                    {
                        using (var fs = File.Create(noisyPath))
                        {
                            var gif = new GifEncoder(fs, 600, 400);
                            gif.AddFrame(Pixels(noisyB), 100);
                            gif.Finish();
                        }
                        using (var img = Image.FromFile(noisyPath))
                        using (var f = new Bitmap(img))
                        {
                            // Mean channel error is the sum of absolute R, G and B differences
                            // over all pixels, divided by pixels × 3. If every pixel's red channel
                            // were off by 3, the error would be 1.0.
                            int[] got = Pixels(f), expect = Pixels(noisyB);
                            double err = 0;
                            for (int i = 0; i < got.Length; i++)
                                err += Math.Abs((got[i] >> 16 & 255) - (expect[i] >> 16 & 255))
                                     + Math.Abs((got[i] >> 8 & 255) - (expect[i] >> 8 & 255))
                                     + Math.Abs((got[i] & 255) - (expect[i] & 255));
                            err /= got.Length * 3.0;
                            log.AppendLine($"noisy GIF: {new FileInfo(noisyPath).Length / 1024} KB, mean channel error {err:0.0}");
                            // Pass requires both the width and an exact pixel match. The mean
                            // error is logged for diagnosis.
                            Check(f.Width == 600 && got.SequenceEqual(expect),
                                $"noisy 600×400 frame (many LZW resets) decodes pixel-exact (mean error {err:0.00})");
                        }
                        foreach (var b in orig) b.Dispose();

                        // A crowded palette, then the same with every third pixel a colour the
                        // table has never seen, then the first again.
                        var swCrowded = System.Diagnostics.Stopwatch.StartNew();
                        // Measures the encoding time of three frames that put pressure on the
                        // palette. The limit is 10 seconds.
                        using (var fs = File.Create(Path.Combine(dir, "gif-crowded.gif")))
                        {
                            var gif = new GifEncoder(fs, 300, 200);
                            var a = new int[300 * 200];
                            for (int i = 0; i < a.Length; i++)
                            {
                                // v = i % 254 cycles through 254 distinct colours. For example i =
                                // 300 gives v = 46, so R = 46, G = 322 % 256 = 66 and B = 598 %
                                // 256 = 86.
                                int v = i % 254;
                                // The unchecked cast supplies the opaque alpha byte, which does
                                // not fit in a positive int.
                                a[i] = unchecked((int)0xff000000) | v << 16 | (v * 7 % 256) << 8 | v * 13 % 256;
                            }
                            gif.AddFrame(a, 100);

                            var b = (int[])a.Clone();
                            // Every third pixel, 20,000 of the 60,000, is replaced by an opaque
                            // colour taken from 24 bits of the index times a constant. That gives
                            // many colours the first frame never used.
                            for (int i = 0; i < b.Length; i += 3)
                                b[i] = unchecked((int)0xff000000) | (int)(i * 0x9E3779B1u >> 8 & 0xffffff);
                            gif.AddFrame(b, 100);
                            // The first frame again, so the encoder goes back to colours it has
                            // mostly met before.
                            gif.AddFrame(a, 100); // and one where most of it is already in the palette
                            gif.Finish();
                            // Checked inside the using, so the time covers Finish but not closing
                            // the file.
                            Check(swCrowded.ElapsedMilliseconds < 10000, $"crowded palette + many new colours encodes quickly ({swCrowded.ElapsedMilliseconds} ms)");
                        }

                        // A large smooth gradient, three frames, must encode in reasonable time.
                        var swSmooth = System.Diagnostics.Stopwatch.StartNew();
                        {
                            string gradPath = Path.Combine(dir, "gif-gradient.gif");
                            using (var fs = File.Create(gradPath))
                            {
                                // A 960×600 three-frame gradient, which produces far more colours
                                // than one palette holds. Only timing and frame count are checked,
                                // not pixels.
                                var gif = new GifEncoder(fs, 960, 600);
                                for (int f = 0; f < 3; f++)
                                {
                                    var px = new int[960 * 600];
                                    // R rises from 0 to 255 across x and G from 0 to 255 down y. B
                                    // is (x + y + f·40)·255/1600 masked to 8 bits, so at x = 959,
                                    // y = 599, f = 2 it is 1638·255/1600 = 261, which masks to 5.
                                    for (int y = 0; y < 600; y++)
                                        for (int x = 0; x < 960; x++)
                                            px[y * 960 + x] = unchecked((int)0xff000000)
                                                | (x * 255 / 959) << 16 | (y * 255 / 599) << 8 | (x + y + f * 40) * 255 / 1600 & 255;
                                    gif.AddFrame(px, 100);
                                }
                                gif.Finish();
                            }
                            using (var img = Image.FromFile(gradPath))
                            {
                                int frames = img.GetFrameCount(new FrameDimension(img.FrameDimensionsList[0]));
                                // Passes only if all three frames encode within 15 seconds and the
                                // decoder sees three frames.
                                Check(swSmooth.ElapsedMilliseconds < 15000 && frames == 3,
                                    $"960×600 gradient, 3 frames, encodes in {swSmooth.ElapsedMilliseconds} ms and decodes ({frames} frames)");
                            }
                        }
                    }
                    finally { noisyB?.Dispose(); }
                }
            }

            // ---- Screen recording: window bounds, exclusion, GIF on the way out ----
            {
                // Known geometry: no border or title bar, so the client area is exactly
                // the rectangle we ask for.
                var target = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    StartPosition = FormStartPosition.Manual,
                    TopMost = true,
                    Bounds = new Rectangle(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.X + 80, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Y + 80, 480, 300),
                    BackColor = Color.White,
                    ShowInTaskbar = false
                };
                // The paint handler reads tick, so each Invalidate in the recording loop draws a
                // new frame. The blue block moves 9 px per tick; at tick 50 it is at x = 20 + 450
                // % 380 = 90.
                int tick = 0;
                target.Paint += (_, e) =>
                {
                    e.Graphics.Clear(Color.White);
                    using var fill = new SolidBrush(Color.FromArgb(40, 120, 220));
                    e.Graphics.FillRectangle(fill, 20 + (tick * 9) % 380, 120, 80, 60);
                    using var font = new Font("Segoe UI", 20);
                    e.Graphics.DrawString($"frame {tick}", font, Brushes.Black, 20, 20);
                };

                // A window that must NOT appear in the output: a magenta rectangle
                // excluded from capture.
                var excluded = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    StartPosition = FormStartPosition.Manual,
                    TopMost = true,
                    Bounds = new Rectangle(target.Left + 300, target.Top + 20, 140, 60),
                    BackColor = Color.Magenta,
                    ShowInTaskbar = false
                };
                try
                {
                    target.Show();
                    excluded.Show();
                    // The magenta form is flagged before recording starts. The check below expects
                    // its pixels to be missing from every sampled frame.
                    RecordingSession.ExcludeFromCapture(excluded.Handle);
                    Pump(6);

                    string gifPath = Path.Combine(dir, "recording-test.gif");
                    // Records exactly the target's bounds. With no border or title bar these are
                    // also its drawn area, which is why the GIF is expected to be 480×300.
                    var recorder = new ScreenRecorder(target.Bounds, gifPath);
                    recorder.Start();
                    var sw = Stopwatch.StartNew();
                    // About two seconds of changes, one tick per roughly 30 ms, so the recording
                    // should have at least the 10 frames checked below.
                    while (sw.ElapsedMilliseconds < 2000)
                    {
                        tick++;
                        target.Invalidate();
                        Application.DoEvents();
                        Thread.Sleep(30);
                    }
                    // Stop comes before the windows close, so every captured frame still shows
                    // them.
                    recorder.Stop();
                    excluded.Close();
                    target.Close();

                    // Logs frames, frame rate, file size in KB (0 when no file exists) and any
                    // recorder error, before the checks run.
                    log.AppendLine($"recorder: {recorder.FramesCaptured} frames captured at {recorder.Fps} fps, {(File.Exists(gifPath) ? new FileInfo(gifPath).Length / 1024 : 0)} KB, error: {recorder.Error?.Message ?? "none"}");
                    Check(recorder.Error == null && File.Exists(gifPath), "recorder wrote a GIF without errors");
                    // With no file, the check above has logged the failure and the later steps still run.
                    if (File.Exists(gifPath))
                    using (var img = Image.FromFile(gifPath))
                    {
                        var dim = new FrameDimension(img.FrameDimensionsList[0]);
                        int n = img.GetFrameCount(dim);
                        Check(img.Width == 480 && img.Height == 300 && n >= 10,
                            $"recording is 480×300 with {n} frames");

                        // No magenta where the excluded window sat.
                        bool magenta = false;
                        // Samples about six frames spread evenly, stepping by n / 6 but at least
                        // 1. With n = 40 the step is 6, so frames 0, 6, …, 36 are checked.
                        // Scanning stops at the first magenta hit.
                        for (int i = 0; i < n && !magenta; i += Math.Max(1, n / 6))
                        {
                            img.SelectActiveFrame(dim, i);
                            using var f = new Bitmap(img);
                            // The excluded window covers x 300–440 and y 20–80 inside the
                            // recording. The 5 px grid from (305, 25) to (430, 70) stays inside it
                            // with a margin.
                            for (int y = 25; y < 75 && !magenta; y += 5)
                                for (int x = 305; x < 435 && !magenta; x += 5)
                                {
                                    var c = f.GetPixel(x, y);
                                    // Magenta is judged loosely (high red and blue, low green), so
                                    // GIF palette rounding of the colour still counts.
                                    if (c.R > 200 && c.G < 60 && c.B > 200) magenta = true;
                                }
                        }
                        Check(!magenta, "window marked exclude-from-capture is not in the recording");
                    }
                }
                finally { excluded.Dispose(); target.Dispose(); }

                // The control bar: show it and save stills of its normal and "Saving…" states.
                foreach (bool dark in new[] { true, false })
                {
                    Theme.Force(dark);
                    var area = new Rectangle(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.X + 100, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Y + 100, 600, 300);
                    // The bar is built with null and an area near the top-left of the working
                    // area. DrawToBitmap renders the control itself, so these stills do not depend
                    // on what is on screen.
                    using var bar = new RecordingBar(null, area);
                    bar.Show();
                    bar.Elapsed = TimeSpan.FromSeconds(7.4);
                    Pump(8);
                    using (var bmp = new Bitmap(bar.Width, bar.Height))
                    {
                        bar.DrawToBitmap(bmp, new Rectangle(0, 0, bar.Width, bar.Height));
                        bmp.Save(Path.Combine(dir, "recbar.png"), ImageFormat.Png);
                    }
                    // Switching to the Saving state and pumping lets the bar repaint before the
                    // second still.
                    bar.Saving = true;
                    Pump(4);
                    using (var bmp = new Bitmap(bar.Width, bar.Height))
                    {
                        bar.DrawToBitmap(bmp, new Rectangle(0, 0, bar.Width, bar.Height));
                        bmp.Save(Path.Combine(dir, "recbar-saving.png"), ImageFormat.Png);
                    }
                    bar.Close();
                    // break ends the loop after its first pass, so only the dark theme is drawn.
                    // Both stills therefore have fixed file names.
                    break;
                }
            }

            // ---- Installer flow: install, already-installed, uninstall ----
            Theme.Force(savedDark);
            string installRoot = Path.Combine(dir, "install-root");
            // While the variable is set, the checks below look for the shortcut under
            // install-root/StartMenu and for registry entries named SnapMark-SelfTest. The finally
            // block clears all of these whatever happens.
            Environment.SetEnvironmentVariable("SNAPMARK_TEST_ROOT", installRoot);
            try
            {
                // Both themes; in the dark one, press the primary button and let the install run.
                foreach (bool runInstall in new[] { true, false })
                {
                    // runInstall doubles as the theme flag: the dark pass also clicks install,
                    // while the light pass only takes a screenshot.
                    Theme.Force(runInstall);
                    var winst = new InstallerForm(InstallerForm.Mode.Install) { TopMost = true };
                    using (winst)
                    {
                        winst.Show();
                        Pump(10);
                        ShotOf(winst, runInstall ? "installer-dark.png" : "installer-light.png");
                        if (runInstall)
                        {
                            winst.TestClickPrimary();
                            // Polls one pump at a time, up to 300 rounds (at least 7.5 s), and
                            // stops early once the install finishes or reports an error.
                            for (int i = 0; i < 300 && !winst.TestIsDone && winst.TestError == null; i++) Pump(1);
                            Check(winst.TestIsDone, "installer window installs (error: " + (winst.TestError ?? "none") + ")");
                            Pump(8);
                            ShotOf(winst, "installer-done.png");

                            // These four checks look at the results on disk and in the registry,
                            // not just at the window's state.
                            Check(File.Exists(Installer.InstalledExe), "exe copied to install folder");
                            Check(File.Exists(Path.Combine(installRoot, "StartMenu", "SnapMark.lnk")), "Start menu shortcut created");
                            Check(UninstallKeyExists(), "Apps & features entry registered");
                            Check(RunValueExists(), "start-at-sign-in registered");
                            // Reads back the uninstall entry's display fields only for the log.
                            // Null-conditional access keeps this from throwing if the key is
                            // absent.
                            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SnapMark-SelfTest");
                            log.AppendLine($"uninstall entry: {k?.GetValue("DisplayName")} {k?.GetValue("DisplayVersion")} | {k?.GetValue("UninstallString")}");
                        }
                        winst.Close();
                    }
                }

                // Now "already installed": re-launch finds it installed and says so.
                var wagain = new InstallerForm(InstallerForm.Mode.Install) { TopMost = true };
                // Runs after the dark pass installed, so a new Install-mode window should find the
                // existing install. Only a screenshot is taken.
                using (wagain)
                {
                    wagain.Show();
                    Pump(10);
                    ShotOf(wagain, "installer-already-installed.png");
                    wagain.Close();
                }

                // And uninstall.
                var wun = new InstallerForm(InstallerForm.Mode.Uninstall) { TopMost = true };
                // Uninstall uses the same click-and-poll pattern, then checks that the shortcut,
                // both registry entries and the install folder are gone.
                using (wun)
                {
                    wun.Show();
                    Pump(10);
                    ShotOf(wun, "uninstall.png");
                    wun.TestClickPrimary();
                    for (int i = 0; i < 300 && !wun.TestIsDone && wun.TestError == null; i++) Pump(1);
                    Check(wun.TestIsDone, "uninstall completes (error: " + (wun.TestError ?? "none") + ")");
                    Check(!File.Exists(Path.Combine(installRoot, "StartMenu", "SnapMark.lnk")), "uninstall removes shortcut");
                    Check(!UninstallKeyExists(), "uninstall removes Apps & features entry");
                    Check(!RunValueExists(), "uninstall removes start-at-sign-in");
                    Check(!Directory.Exists(Installer.InstallDir), "uninstall removes install folder");
                    wun.Close();
                }
            }
            finally
            {
                // The false arguments stop DeleteSubKeyTree and DeleteValue from throwing when
                // nothing exists. Cleanup therefore also works after a failed or skipped install.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SnapMark-SelfTest", false);
                using (var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    runKey?.DeleteValue("SnapMark-SelfTest", false);
                // Clears the test root so later code in this process uses normal paths.
                Environment.SetEnvironmentVariable("SNAPMARK_TEST_ROOT", null);
            }

            // ---- Context menu, both themes ----
            Theme.Force(savedDark);
            foreach (bool dark in new[] { true, false })
            {
                Theme.Force(dark);
                var menu = new ContextMenuStrip();
                // Builds a menu the way the tray would, with the app's renderer, only to draw it.
                // Items are not wired to any action.
                menu.Renderer = new MenuRenderer();
                menu.ShowImageMargin = true;
                menu.Padding = new Padding(4, 6, 4, 6);
                using (menu)
                {
                    // Sizes scale with DPI from a 96 dpi base. At 144 dpi ds is 1.5, so the font
                    // is 20.25 and the icons are 27 px.
                    float ds = menu.DeviceDpi / 96f;
                    menu.Font = Theme.Font(13.5f * ds);
                    menu.ImageScalingSize = new Size((int)(18 * ds), (int)(18 * ds));
                    // Entries with text "-" become separators, so their Ico.Close is never drawn.
                    foreach (var (text, ico) in new[]
                    {
                        ("Capture", Ico.Camera), ("Capture to clipboard", Ico.Copy),
                        ("Record area…", Ico.Record), ("Capture in 3 seconds", Ico.Timer),
                        ("Edit image from clipboard", Ico.Clipboard), ("Open image…", Ico.Image),
                        ("-", Ico.Close), ("Open captures folder", Ico.Folder),
                        ("Start with Windows  ·  On", Ico.Check),
                        ("-", Ico.Close), ("Exit", Ico.Close)
                    })
                    {
                        if (text == "-") { menu.Items.Add(new ToolStripSeparator()); continue; }
                        // The check-mark icon is tinted with the accent colour and every other
                        // icon with the dimmed text colour.
                        var mi = new ToolStripMenuItem(text, Icons.Bitmap(ico, menu.ImageScalingSize.Width, ico == Ico.Check ? Theme.Accent : Theme.TextDim))
                        { Padding = new Padding(2, (int)(5 * ds), 2, (int)(5 * ds)) };
                        // Only the first item is bold. The shortcut texts shown here are fixed
                        // strings, not read from settings.
                        if (text == "Capture") { mi.Font = Theme.Font(13.5f * ds, true); mi.ShortcutKeyDisplayString = "PrtScn"; }
                        if (text == "Capture to clipboard") mi.ShortcutKeyDisplayString = "Shift+PrtScn";
                        if (text == "Record area…") mi.ShortcutKeyDisplayString = "Ctrl+Shift+PrtScn";
                        menu.Items.Add(mi);
                    }
                    // Shown at x −3000. The still comes from DrawToBitmap, which renders the
                    // menu's own contents rather than copying from the screen.
                    menu.Show(new Point(-3000, 400));
                    Pump(8);
                    // Hover the second item so its highlight shows.
                    ((ToolStripMenuItem)menu.Items[1]).Select();
                    // Pumping after Select lets the highlight on "Capture to clipboard" paint
                    // before drawing.
                    Pump(8);
                    var mb = menu.Bounds;
                    using var bmp = new Bitmap(mb.Width, mb.Height);
                    menu.DrawToBitmap(bmp, new Rectangle(Point.Empty, mb.Size));
                    bmp.Save(Path.Combine(dir, dark ? "menu-dark.png" : "menu-light.png"), ImageFormat.Png);
                    menu.Close();
                }
            }

            // Restores the theme one last time before the read-only monitor check.
            Theme.Force(savedDark);
            // ---- Monitor layout ----
            var vs = SystemInformation.VirtualScreen;
            // The virtual screen spans all monitors and its origin can be negative. The copy goes
            // from vs.X, vs.Y to 0, 0 so the bitmap starts at its top-left, and the bitmap itself
            // is not saved.
            using (var full = new Bitmap(vs.Width, vs.Height))
            {
                using (var g = Graphics.FromImage(full))
                    g.CopyFromScreen(vs.X, vs.Y, 0, 0, vs.Size, CopyPixelOperation.SourceCopy);
                log.AppendLine($"virtual screen {vs}; screens: " + string.Join("; ", Screen.AllScreens.Select(s => s.Bounds.ToString())));
                // Logs how many top-level windows Native.TopLevelWindows returns.
                log.AppendLine($"windows found: {Native.TopLevelWindows().Count}");
            }
        }
        catch (Exception ex) { log.AppendLine("EXCEPTION " + ex); }

        // Written after the try and catch, so the log is saved whether the run finished or stopped
        // on an exception.
        File.WriteAllText(Path.Combine(dir, "result.txt"), log.ToString());
        // Like Shot, but for any form. It captures the screen area under the form's bounds, so
        // callers make the form TopMost and pump before calling.
        void ShotOf(Form f, string name)
        {
            var b = f.Bounds;
            using var bmp = new Bitmap(b.Width, b.Height);
            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
            bmp.Save(Path.Combine(dir, name), ImageFormat.Png);
        }
        // True when the Run key under the current user has a SnapMark-SelfTest value, which stands
        // for start-at-sign-in.
        static bool RunValueExists()
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return k?.GetValue("SnapMark-SelfTest") != null;
        }
        // The uninstall entry counts as present when its key can be opened at all; its values are
        // not checked.
        static bool UninstallKeyExists()
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SnapMark-SelfTest");
            return k != null;
        }
        // Injects one key event for a virtual-key code. Flag 2 marks a release and 0 a press.
        static void Key(byte vk, bool up) => Native.keybd_event(vk, 0, (uint)(up ? 2 : 0), IntPtr.Zero);
        // Flattens a bitmap to row-major ARGB ints, with pixel (x, y) at index y·width + x, so
        // bitmaps can be compared with SequenceEqual.
        static int[] Pixels(Bitmap b)
        {
            var a = new int[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++) for (int x = 0; x < b.Width; x++) a[y * b.Width + x] = b.GetPixel(x, y).ToArgb();
            return a;
        }
    }

    /// <summary>
    /// Builds a deterministic test bitmap: the same w, h, seed and noisy always give the same
    /// pixels because Random is seeded.
    /// </summary>
    internal static Bitmap Noisy(int w, int h, int seed, bool noisy)
    {
        var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(b);
        g.Clear(Color.FromArgb(240, 242, 245));
        var rnd = new Random(seed);
        // When noisy is set, every pixel is overwritten with a random palette colour, so the
        // background clear shows only where the rectangles do not cover it.
        if (noisy)
        {
            // 250 colours from fixed multipliers. For example i = 3 gives (159, 35, 67).
            var palette = Enumerable.Range(0, 250).Select(i => Color.FromArgb(i * 53 % 256, i * 97 % 256, i * 193 % 256)).ToArray();
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) b.SetPixel(x, y, palette[rnd.Next(palette.Length)]);
        }
        // Rectangle positions depend on seed, so frames 0, 1 and 2 differ: the red block starts at
        // x 20, 35 and 50.
        using (var br = new SolidBrush(Color.FromArgb(220, 60, 60))) g.FillRectangle(br, 20 + seed * 15, 30, 60, 40);
        using (var br = new SolidBrush(Color.FromArgb(0, 90, 200))) g.FillRectangle(br, 10, 100 + seed * 7, 120, 12);
        return b;
    }

    /// <summary>
    /// Draws a fake screenshot. The editor and overlay coordinates above are chosen to land on its
    /// card, rows, button and text.
    /// </summary>
    private static Bitmap Sample(int w, int h)
    {
        // Looks like a screenshot: slate header, screen furniture.
        var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(b);
        // Anti-aliasing and ClearType text add many near-neighbour colours, which makes the image
        // look like a real capture.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(Color.FromArgb(246, 247, 250));
        // Dark header band across the top 60 px.
        using (var slate = new SolidBrush(Color.FromArgb(28, 37, 65))) g.FillRectangle(slate, 0, 0, w, 60);
        using var title = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel);
        using var text = new Font("Segoe UI", 14, GraphicsUnit.Pixel);
        g.DrawString("Quarterly Report", title, Brushes.White, 24, 18);
        // White card at (40, 130), 430×100, which the Box annotation above surrounds.
        g.FillRectangle(Brushes.White, 40, 130, 430, 100);
        g.DrawString("Revenue  $1,284,000", title, Brushes.Black, 60, 150);
        g.DrawString("Up 12% vs. last quarter", text, Brushes.DimGray, 60, 185);
        g.DrawString("Contact: pat.doe@mail.example   Phone: 555-0199", text, Brushes.Black, 610, 135);
        using var btn = new SolidBrush(Color.FromArgb(0, 120, 215));
        // A rounded button drawn with the app's own RoundRect helper. Its "Export" label is the
        // one the text annotation points at.
        using var path = Gfx.RoundRect(new RectangleF(840, 200, 120, 36), 6);
        g.FillPath(btn, path);
        g.DrawString("Export", title, Brushes.White, 870, 207);
        for (int i = 0; i < 6; i++)
        {
            // Six 34 px rows from y 300, alternating white and white-smoke. The row value is (i +
            // 3)·1170 with group separators, so the first row shows 3,510.
            g.FillRectangle(i % 2 == 0 ? Brushes.White : Brushes.WhiteSmoke, 40, 300 + i * 34, 920, 34);
            g.DrawString($"Row {i + 1}    Region {(char)('A' + i)}    {(i + 3) * 1170:N0}", text, Brushes.Black, 52, 308 + i * 34);
        }
        return b;
    }
}
