/*
 * These tests start a TrayContext and check its menu, tooltip, log line, hotkeys and each menu
 * item's effect. Private state is reached by reflection: the tray's _icon, menu items and
 * _hotkeys, CaptureSession's static _active session, and the overlays' protected mouse and key
 * handlers. Tests share machine-wide state: the HKCU Run value, the captures folder, the log file
 * and global hotkey registrations. Each test restores what it changes in finally blocks. Dispose
 * runs after every test, cancelling any capture still open and dropping a redirected settings
 * file.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace SnapMark.Tests;

/// <summary>The tray program's jobs through TrayContext: start, shortcuts, menu items, second launch.</summary>
public sealed class TrayTests : IDisposable
{
    /// <summary>
    /// The tray appends to this log. The first test counts the existing lines so it checks only the
    /// line written by the new tray.
    /// </summary>
    static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SnapMark", "log.txt");

    [Fact]
    public void StartBuildsTheMenuRegistersTheDefaultsAndReportsATakenChord()
    {
        Ui.Run(() =>
        {
            // Another program holds the default clipboard chord, Shift+PrtScn.
            using var other = new Form();
            // A separate window takes Shift+PrtScn first, so the tray's registration of its
            // default clipboard chord has to fail.
            Assert.True(Native.RegisterHotKey(other.Handle, 1, HotkeySpec.MOD_SHIFT, (uint)Keys.PrintScreen));
            try
            {
                int logLines = File.Exists(LogPath) ? File.ReadAllLines(LogPath).Length : 0;
                var tray = Ui.Tray(out _, out _);
                var icon = Ui.Field<NotifyIcon>(tray, "_icon");
                Assert.Equal(["Capture", "Capture to clipboard", "Record area…", "Capture in 3 seconds", "Edit image from clipboard", "Open image…",
                    "Open captures folder", "Keyboard shortcuts…", "Start with Windows", "Exit"],
                    icon.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().Select(i => i.Text));
                Assert.True(icon.Visible);
                // Only slots 0 and 1 are capture chords, joined with " or ". Slot 2 is clipboard
                // and slot 3 is record, as the log line shows.
                Assert.Equal("PrtScn or Ctrl+Alt+Shift+S", tray.HotkeyText);
                Assert.Equal("SnapMark — PrtScn or Ctrl+Alt+Shift+S to capture", icon.Text);
                // Assert.Single requires that exactly one line was added, and its suffix lists the
                // failed chord.
                Assert.EndsWith(" hotkeys registered: PrtScn or Ctrl+Alt+Shift+S; clipboard: none; record: Ctrl+Shift+PrtScn; FAILED: Shift+PrtScn",
                    Assert.Single(File.ReadAllLines(LogPath).Skip(logLines)));
            }
            finally { Native.UnregisterHotKey(other.Handle, 1); }
        });
    }

    [Fact]
    public void ARegisteredShortcutRunsItsActionEachTimeItIsPressed()
    {
        Ui.Run(() =>
        {
            Ui.Tray(out _, out _);
            // The second press comes after the first capture's windows are gone.
            for (int i = 0; i < 2; i++)
            {
                // Each press must open the overlay in Editor mode. Escape must fully close it
                // before the next press, because a session still active would refuse a new one.
                Press(Keys.PrintScreen);
                Assert.True(Ui.Until(() => Ui.Open<OverlayForm>() is { Visible: true }), $"press {i + 1}");
                Assert.Equal(CaptureMode.Editor, Session!.Mode);
                Call(Ui.Open<OverlayForm>()!, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.True(Ui.Until(() => Ui.Open<OverlayForm>() == null));
            }
        });
    }

    [Fact]
    public void CaptureHighlightsTheWindowUnderThePointerCancelsOnEscAndEditsTheDraggedPixels()
    {
        using var pic = new Bitmap(160, 100);
        // Every pixel has a distinct colour, so an offset is caught. At (20,20) the colour is R
        // 140, G 220, B 200 (20*7, 20*11, 40*5).
        for (int y = 0; y < pic.Height; y++)
            for (int x = 0; x < pic.Width; x++)
                pic.SetPixel(x, y, Color.FromArgb(x * 7 % 256, y * 11 % 256, (x + y) * 5 % 256));
        Ui.Run(() =>
        {
            var tray = Ui.Tray(out _, out _);
            var shown = ShowPicture(pic, new Rectangle(300, 200, 160, 100));

            Ui.Click(tray, "Capture");
            var overlays = Application.OpenForms.OfType<OverlayForm>().ToList();
            // There is one overlay per screen.
            Assert.Equal(Screen.AllScreens.Length, overlays.Count);
            // (380,250) lies inside the picture window at (300,200) with size 160x100, so the
            // hovered rectangle must equal that window's bounds.
            Mouse("OnMouseMove", MouseButtons.None, new Point(380, 250));
            Assert.Equal(shown.Bounds, Session!.Hover);
            Call(overlays[0], "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Ui.Pump(200);
            Assert.False(CaptureSession.IsActive);
            // After Escape no session stays active, and no overlay or editor is left visible.
            Assert.DoesNotContain(Application.OpenForms.OfType<Form>(), f => f.Visible && f is OverlayForm or EditorForm);

            Ui.Click(tray, "Capture");
            // The drag runs from (320,220) to (419,279), which is (20,20) to (119,79) in the
            // picture. Both ends are included, so the image is 100x60 and pixel (x,y) matches
            // picture pixel (x+20,y+20).
            Mouse("OnMouseDown", MouseButtons.Left, new Point(320, 220));
            Mouse("OnMouseMove", MouseButtons.Left, new Point(419, 279));
            Mouse("OnMouseUp", MouseButtons.Left, new Point(419, 279));
            var editor = Ui.Open<EditorForm>();
            Assert.NotNull(editor);
            using var flat = editor!.Flatten();
            Assert.Equal(new Size(100, 60), flat.Size);
            for (int y = 0; y < flat.Height; y++)
                for (int x = 0; x < flat.Width; x++)
                    if (flat.GetPixel(x, y).ToArgb() != pic.GetPixel(x + 20, y + 20).ToArgb())
                        Assert.Equal(pic.GetPixel(x + 20, y + 20), flat.GetPixel(x, y));
        });
    }

    [Fact]
    public void CaptureIn3SecondsOpensTheOverlayAfterTheDelay()
    {
        Ui.Run(() =>
        {
            var tray = Ui.Tray(out _, out _);
            var sw = Stopwatch.StartNew();
            Ui.Click(tray, "Capture in 3 seconds");
            // The wait allows up to 6 s. The range 2900 to 4000 ms accepts timer jitter around the
            // 3-second delay.
            Assert.True(Ui.Until(() => CaptureSession.IsActive, 6000));
            Assert.InRange(sw.ElapsedMilliseconds, 2900, 4000);
            Session!.Cancel();
        });
    }

    [Fact]
    public void EditImageFromClipboardWithoutAReadableImageSaysSo()
    {
        Ui.Run(() =>
        {
            var tray = Ui.Tray(out _, out _);
            try
            {
                // Empty, then holding an image as after "Capture to clipboard", which Mono can't read back.
                foreach (bool image in new[] { false, true })
                {
                    // Both cases, an empty clipboard and one holding an 8x8 bitmap, must give the
                    // same message and no editor.
                    if (image) Clipboard.SetImage(new Bitmap(8, 8));
                    Assert.Equal("There's no image on the clipboard.", Ui.ModalText(() => Ui.Click(tray, "Edit image from clipboard")));
                    Assert.Null(Ui.Open<EditorForm>());
                }
            }
            finally { Clipboard.Clear(); }
        });
    }

    [Fact]
    public void OpenImageEditsTheChosenFileAndRefusesOneThatIsNotAnImage()
    {
        // The two files share a name and differ only in extension.
        string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png"), txt = Path.ChangeExtension(png, ".txt");
        // A single red pixel at (4,5) shows that the editor loaded this file's pixels in place.
        using (var b = new Bitmap(30, 20)) { b.SetPixel(4, 5, Color.Red); b.Save(png); }
        File.WriteAllText(txt, "not an image");
        try
        {
            Ui.Run(() =>
            {
                var tray = Ui.Tray(out _, out _);
                Choose(png, () => Ui.Click(tray, "Open image…"));
                var editor = Ui.Open<EditorForm>();
                Assert.NotNull(editor);
                using (var flat = editor!.Flatten())
                {
                    Assert.Equal(new Size(30, 20), flat.Size);
                    Assert.Equal(Color.Red.ToArgb(), flat.GetPixel(4, 5).ToArgb());
                }
                // Disposing the first editor means the null check below can only be about the
                // second open.
                editor.Dispose();

                string text = Choose(txt, () => Ui.Click(tray, "Open image…"));
                Assert.StartsWith("Couldn't open that image", text);
                Assert.Null(Ui.Open<EditorForm>());
            });
        }
        finally { File.Delete(png); File.Delete(txt); }
    }

    [Fact]
    public void OpenCapturesFolderCreatesItAndShowsItInExplorer()
    {
        // An existing captures folder is moved to a GUID-suffixed name, so the menu item has to
        // create the folder from nothing. It is moved back in finally.
        string dir = EditorForm.CapturesFolder, aside = dir + "." + Guid.NewGuid();
        if (Directory.Exists(dir)) Directory.Move(dir, aside);
        var explorer = new Ui.FakeExplorer();
        try
        {
            Ui.Run(() =>
            {
                Ui.Click(Ui.Tray(out _, out _), "Open captures folder");
                Assert.True(Directory.Exists(dir));
                Assert.Equal(dir, explorer.Shown());
            });
        }
        finally
        {
            explorer.Dispose();
            // The original is restored only if one existed, and the folder the test made is
            // deleted first so the move can succeed.
            if (Directory.Exists(aside)) { if (Directory.Exists(dir)) Directory.Delete(dir, true); Directory.Move(aside, dir); }
        }
    }

    [Fact]
    public void KeyboardShortcutsSavesAndRegistersANewChordAndCancelKeepsTheOldOnes()
    {
        Ui.Run(() =>
        {
            var tray = Ui.Tray(out _, out _);
            using var probe = new Form();

            Ui.Click(tray, "Keyboard shortcuts…");
            var form = Ui.Open<SettingsForm>()!;
            // Ctrl|Alt is 3, matching HotkeySpec(3, Keys.F8) read back from the saved settings.
            form.TestRecord(0, HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_ALT, Keys.F8);
            Ui.Field<UiItem>(form, "_save").Click!();
            // Saving must update both the registration text and the settings file. Slot 1's
            // Ctrl+Alt+Shift+S is unchanged.
            Assert.Equal("Ctrl+Alt+F8 or Ctrl+Alt+Shift+S", tray.HotkeyText);
            Assert.Equal(new HotkeySpec(3, Keys.F8), AppSettings.Load().Hotkeys[0]);

            Ui.Click(tray, "Keyboard shortcuts…");
            form = Ui.Open<SettingsForm>()!;
            form.TestRecord(0, HotkeySpec.MOD_CONTROL | HotkeySpec.MOD_ALT, Keys.F7);
            // Cancel must keep F8 both in the tray text and on disk, with F7 nowhere.
            Ui.Field<UiItem>(form, "_cancel").Click!();
            Assert.Null(Ui.Open<SettingsForm>());
            Assert.Equal("Ctrl+Alt+F8 or Ctrl+Alt+Shift+S", tray.HotkeyText);
            Assert.Equal(new HotkeySpec(3, Keys.F8), AppSettings.Load().Hotkeys[0]);
            // Held again by the tray after the window closed, so nobody else can take it.
            bool free = Native.RegisterHotKey(probe.Handle, 1, 3, (uint)Keys.F8);
            // Unregistering before the assertion stops a failed check from leaving the probe
            // holding F8.
            if (free) Native.UnregisterHotKey(probe.Handle, 1);
            Assert.False(free);
        });
    }

    [Fact]
    public void StartWithWindowsTogglesTheRunValueAndShowsItsState()
    {
        // The user's Run value is saved and cleared so the toggle starts from off, and it is put
        // back in finally.
        var saved = Run(null, read: true);
        Run(null);
        try
        {
            Ui.Run(() =>
            {
                var tray = Ui.Tray(out _, out _);
                var menu = Ui.Field<NotifyIcon>(tray, "_icon").ContextMenuStrip!;
                foreach (bool on in new[] { true, false })
                {
                    var item = Ui.Click(tray, "Start with Windows");
                    // When on, the Run value is the quoted executable path. When off, the value is
                    // gone.
                    Assert.Equal(on ? $"\"{Application.ExecutablePath}\"" : null, Run(null, read: true));
                    // The item's text is refreshed when the menu opens.
                    menu.Show(0, 0);
                    Assert.Equal(on ? "Start with Windows  ·  On" : "Start with Windows  ·  Off", item.Text);
                    menu.Close();
                }
            });
        }
        finally { Run(saved); }
    }

    [Fact]
    public void ExitRemovesTheIconAndEndsTheThread()
    {
        Ui.Run(() =>
        {
            var tray = Ui.Tray(out _, out _);
            var icon = Ui.Field<NotifyIcon>(tray, "_icon");
            bool ended = false;
            // ThreadExit must be raised before Click returns, because it is checked right after
            // with no wait.
            tray.ThreadExit += (_, _) => ended = true;
            Ui.Click(tray, "Exit");
            Assert.True(ended);
            Assert.False(icon.Visible);
        });
    }

    [Fact]
    public void ASecondLaunchMakesTheRunningCopyCaptureOrExit()
    {
        Ui.Run(() =>
        {
            var tray = Ui.Tray(out var capture, out var exit);
            bool ended = false;
            tray.ThreadExit += (_, _) => ended = true;
            // The capture signal must start a session. The exit signal then must end the tray
            // thread. Both take effect later, hence the waits.
            capture.Set();
            Assert.True(Ui.Until(() => CaptureSession.IsActive));
            Session!.Cancel();
            exit.Set();
            Assert.True(Ui.Until(() => ended));
        });
    }

    [Theory]
    // Two long capture chords make the tip 70 characters; the empty clipboard slot is skipped.
    [InlineData("15:F11,15:F12,,3:F10", "Win+Ctrl+Alt+Shift+F11", null, "Ctrl+Alt+F10", "SnapMark — Win+Ctrl+Alt+Shift+F11 or Win+Ctrl+Alt+Shift+F12 to ")]
    [InlineData(",3:F12,3:F11,", "Ctrl+Alt+F12", "Ctrl+Alt+F11", null, "SnapMark — Ctrl+Alt+F12 to capture")]
    public void Slots2And3AreClipboardAndRecordTheRestCaptureAndTheTipIsCutTo63(
        string slots, string capture, string? clipboard, string? record, string tip)
    {
        // "3:F10" becomes {"Mods":3,"Key":"F10"} and an empty entry becomes null, one element per
        // slot.
        var json = "{\"Hotkeys\":[" + string.Join(",", slots.Split(',').Select(s => s == "" ? "null"
            : $"{{\"Mods\":{s.Split(':')[0]},\"Key\":\"{s.Split(':')[1]}\"}}")) + "]}";
        Ui.Run(() =>
        {
            var tray = Ui.Tray(out _, out _, json);
            Assert.Equal(capture, Ui.Field<ToolStripMenuItem>(tray, "_captureItem").ShortcutKeyDisplayString);
            Assert.Equal(clipboard, Ui.Field<ToolStripMenuItem>(tray, "_clipboardItem").ShortcutKeyDisplayString);
            Assert.Equal(record, Ui.Field<ToolStripMenuItem>(tray, "_recordItem").ShortcutKeyDisplayString);
            Assert.Equal(tip, Ui.Field<NotifyIcon>(tray, "_icon").Text);
            // The slot 2 or 3 chord, registered last, opens the overlay in its own mode when its WM_HOTKEY comes.
            var hotkeys = Ui.Field<HotkeyWindow>(tray, "_hotkeys");
            // 0x0312 is WM_HOTKEY, and wParam carries the last registered id. In the first case
            // that is the record chord in slot 3. In the second, slot 3 is off, so it is the
            // clipboard chord in slot 2.
            var press = Message.Create(hotkeys.Handle, 0x0312, (IntPtr)Ui.Field<List<int>>(hotkeys, "_ids").Last(), IntPtr.Zero);
            Call(hotkeys, "WndProc", press);
            Assert.True(CaptureSession.IsActive);
            Assert.Equal(clipboard != null ? CaptureMode.Clipboard : CaptureMode.Record, Session!.Mode);
            Session.Cancel();
        });
    }

    public void Dispose()
    {
        // A failed test may leave a capture open, which would refuse every later one.
        Ui.Run(() => Session?.Cancel());
        // The settings file that a test redirected to is deleted, and the override is reset.
        if (AppSettings.PathOverride != null) File.Delete(AppSettings.PathOverride);
        AppSettings.PathOverride = null;
    }

    /// <summary>Reads SnapMark's Run value, or sets it (deletes it for null).</summary>
    static object? Run(object? value, bool read = false)
    {
        // CreateSubKey opens the key writable, creating it if needed. The same handle serves reads
        // and writes. DeleteValue with false ignores an absent value.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (read) return key.GetValue(Installer.RunValueName);
        if (value == null) key.DeleteValue(Installer.RunValueName, false);
        else key.SetValue(Installer.RunValueName, value);
        return value;
    }

    /// <summary>
    /// This is null when no capture is open.
    /// </summary>
    static CaptureSession? Session =>
        (CaptureSession?)typeof(CaptureSession).GetField("_active", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    /// <summary>Calls a window's protected handler, as the window system would.</summary>
    static void Call(object window, string handler, params object[] args) =>
        window.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, args);

    /// <summary>A mouse event at a screen point, given to the overlay of the screen holding it.</summary>
    static void Mouse(string handler, MouseButtons button, Point p)
    {
        var f = Application.OpenForms.OfType<OverlayForm>().First(o => o.ScreenBounds.Contains(p));
        // Screen coordinates are made relative to that overlay's ScreenBounds origin, the same way
        // for every screen.
        Call(f, handler, new MouseEventArgs(button, 1, p.X - f.ScreenBounds.X, p.Y - f.ScreenBounds.Y, 0));
    }

    /// <summary>Types key through the X server.</summary>
    static void Press(Keys key)
    {
        Native.keybd_event((byte)key, 0, 0, IntPtr.Zero);
        // Flag 2 is the key-up flag. No pump follows, so callers wait for the result themselves.
        Native.keybd_event((byte)key, 0, 2, IntPtr.Zero);
    }

    /// <summary>A borderless topmost window showing pic, so the screen holds known pixels.</summary>
    static Form ShowPicture(Bitmap pic, Rectangle bounds)
    {
        // Manual placement is required for Bounds to apply. ShowInTaskbar false keeps the window
        // off the taskbar.
        var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = bounds, TopMost = true, ShowInTaskbar = false };
        // Drawing unscaled at the origin makes the window's screen pixels equal the bitmap's
        // pixels.
        f.Paint += (_, e) => e.Graphics.DrawImageUnscaled(pic, 0, 0);
        f.Show();
        Ui.Pump(300);
        return f;
    }

    /// <summary>Runs open, answering the file dialog it shows with file; returns the text of the
    /// message box that follows, if any, and closes it.</summary>
    static string Choose(string file, Action open)
    {
        string text = "";
        Form? dialog = null;
        // open() blocks inside a modal loop, so a WinForms timer, which ticks on the same thread
        // during that loop, answers the dialogs.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // The dialog already answered is skipped. The first modal is the file dialog, and any
            // later one is the message box.
            var modal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && f != dialog);
            if (modal == null) return;
            if (dialog == null)
            {
                // Mono's file dialog is a managed form: its editable combo box holds the file name.
                dialog = modal;
                Ui.StopThumbnails(Ui.Field<FileDialog>(modal, "owner"));
                // The exact-type check and the DropDown style pick the editable name box over any
                // derived combo box.
                Controls(modal).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                Controls(modal).OfType<Button>().First(b => b.Text == "Open").PerformClick();
                return;
            }
            // The message box's text is read from its private msgbox_text field. If no message box
            // appears, text stays empty.
            text = (string)modal.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(modal)!;
            timer.Stop();
            // Closing the box ends the modal loop, so open() can return.
            modal.Close();
        };
        timer.Start();
        open();
        timer.Dispose();
        return text;
    }

    /// <summary>
    /// The control tree is flattened recursively, with each control listed before its own children.
    /// </summary>
    static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(k => Controls(k).Prepend(k));
}
