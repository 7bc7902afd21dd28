/*
 * These tests check the HotkeySpec chord rules and display names, how AppSettings loads the
 * settings file slot by slot, and the settings window. The window is exercised through its Test
 * members and private fields. Load tests redirect the file through the static PathOverride and
 * reset it afterwards, so other tests do not read the temp file. The window tests make the form
 * topmost and foreground because Key sends real keyboard events, and those reach whichever window
 * is in front.
 */
namespace SnapMark.Tests;

/// <summary>The shortcut rules, the settings file, and the settings window's statuses and Save guard.</summary>
public sealed class SettingsTests
{
    /// <summary>
    /// These are bit flags combined with |. The raw numbers used later follow from the assertions:
    /// Mods 1 is Alt, 2 is Ctrl and 3 is Ctrl+Alt.
    /// </summary>
    const uint Ctrl = HotkeySpec.MOD_CONTROL, Alt = HotkeySpec.MOD_ALT, Shift = HotkeySpec.MOD_SHIFT, Win = HotkeySpec.MOD_WIN;

    /// <summary>
    /// A chord is rejected if it is a modifier alone, a plain key with no Ctrl, Alt or Win, or
    /// Shift with a typing key. A bare F9, Shift+PrtScn and Ctrl+Shift+A pass.
    /// </summary>
    [Theory]
    [InlineData(Ctrl, Keys.ControlKey, "Add a key to go with the modifiers")]
    [InlineData(0u, Keys.K, "Add Ctrl, Alt or Win to that key")]
    [InlineData(Shift, Keys.Oemcomma, "Shift + a letter would block capitals")]
    [InlineData(0u, Keys.F9, null)]
    [InlineData(Shift, Keys.PrintScreen, null)]
    [InlineData(Ctrl | Shift, Keys.A, null)]
    public void ProblemRejectsChordsThatBlockTyping(uint mods, Keys key, string? problem) =>
        Assert.Equal(problem, HotkeySpec.Problem(new HotkeySpec(mods, key)));

    [Fact]
    public void PartsListModifiersInFixedOrderAndShortKeyNames()
    {
        // Modifiers always come out as Win, Ctrl, Alt, Shift, whatever order the flags were given
        // in, and D4 is shortened to "4".
        Assert.Equal(new[] { "Win", "Ctrl", "Alt", "Shift", "4" }, new HotkeySpec(Shift | Alt | Ctrl | Win, Keys.D4).Parts);
        Assert.Equal("Ctrl+Shift+PrtScn", new HotkeySpec(Ctrl | Shift, Keys.PrintScreen).ToString());
        Assert.Equal("Num 3", HotkeySpec.KeyName(Keys.NumPad3));
        Assert.Equal(",", HotkeySpec.KeyName(Keys.Oemcomma));
        Assert.Equal("F9", HotkeySpec.KeyName(Keys.F9));
    }

    [Fact]
    public void LoadFallsBackSlotBySlotAndSaveRoundTrips()
    {
        string dir = Path.Combine(Path.GetTempPath(), "snapmark-settings-" + Guid.NewGuid().ToString("N"));
        // The "sub" folder does not exist yet, so the first Load finds no file and Save has to
        // create the folder.
        AppSettings.PathOverride = Path.Combine(dir, "sub", "settings.json");
        var defaults = AppSettings.DefaultHotkeys;
        try
        {
            Assert.Equal(defaults, AppSettings.Load().Hotkeys);

            // Four slots, with slot 1 set to null (off). An off slot must round-trip through Save
            // and Load as null.
            var saved = new AppSettings { Hotkeys = new[] { new HotkeySpec(Ctrl | Alt, Keys.K), null, defaults[2], defaults[3] } };
            saved.Save();
            Assert.Equal(saved.Hotkeys, AppSettings.Load().Hotkeys);

            // A short list keeps the defaults for the missing slots.
            File.WriteAllText(AppSettings.PathOverride, """{"Hotkeys":[{"Mods":2,"Key":"K"}]}""");
            // The file lists only slot 0, as Ctrl+K from Mods 2. Slots 1 to 3 fall back to their
            // defaults instead of turning off.
            Assert.Equal(new[] { new HotkeySpec(Ctrl, Keys.K), defaults[1], defaults[2], defaults[3] }, AppSettings.Load().Hotkeys);

            // A null entry or an unknown key name turns that slot off; entries past the slots are ignored.
            File.WriteAllText(AppSettings.PathOverride,
                """{"Hotkeys":[null,{"Mods":2,"Key":"NoSuchKey"},{"Mods":1,"Key":"F2"},{"Mods":1,"Key":"F3"},{"Mods":1,"Key":"F4"}]}""");
            // The five entries give: null means off, the unknown key name means off, Mods 1 with
            // F2 and F3 gives Alt+F2 and Alt+F3, and the fifth entry (F4) has no slot and is
            // dropped.
            Assert.Equal(new[] { null, null, new HotkeySpec(Alt, Keys.F2), new HotkeySpec(Alt, Keys.F3) }, AppSettings.Load().Hotkeys);

            // A file that fails to parse gives all the defaults, not a partial result.
            File.WriteAllText(AppSettings.PathOverride, "{ not json");
            Assert.Equal(defaults, AppSettings.Load().Hotkeys);
        }
        finally
        {
            AppSettings.PathOverride = null;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void WindowReportsEachSlotAndBlocksSaveOnAConflict() => Ui.Run(() =>
    {
        using var holder = new Form();
        // Another app holds this chord.
        const uint heldMods = Ctrl | Alt | Shift;
        // A separate window holds Ctrl+Alt+Shift+F11 under id 77, so the settings form has to
        // report that chord as taken.
        Assert.True(Native.RegisterHotKey(holder.Handle, 77, heldMods, (uint)Keys.F11));
        try
        {
            // Only two chords are passed in, and slot 3 then reports off rather than a default.
            var sf = Show(new HotkeySpec?[] { new(0, Keys.F9), null });
            Assert.Equal("F9 -> Ready", sf.TestStatus(0));
            Assert.Equal("off -> Off", sf.TestStatus(3));
            Assert.True(sf.TestSaveEnabled);

            // Recording F9 in slot 1 duplicates slot 0. The status names the slot it clashes with,
            // Save is disabled, and clicking it leaves the window open.
            sf.TestRecord(1, 0, Keys.F9);
            Assert.Equal("F9 -> Same as the Capture shortcut", sf.TestStatus(1));
            Assert.False(sf.TestSaveEnabled);
            Ui.Field<UiItem>(sf, "_save").Click!();
            Assert.False(sf.IsDisposed);

            sf.TestRecord(1, heldMods, Keys.F11);
            Assert.Equal("Ctrl+Alt+Shift+F11 -> In use by Windows or another app", sf.TestStatus(1));
            Assert.False(sf.TestSaveEnabled);

            // A rejected chord keeps the slot recording, with the reason, and the old chord.
            sf.TestRecord(1, Shift, Keys.A);
            // The rejected Shift+A is not stored. Slot 1 keeps the in-use F11 chord, which is why
            // Save stays disabled.
            Assert.EndsWith(" | recordError: Shift + a letter would block capitals", sf.TestStatus(1));
            Assert.False(sf.TestSaveEnabled);

            // Backspace while recording turns the slot off.
            Key(Keys.Back);
            Assert.Equal("off -> Off", sf.TestStatus(1));
            // Clearing the last conflict with Backspace enables Save again.
            Assert.True(sf.TestSaveEnabled);
        }
        finally
        {
            // Unregistering in finally stops a failed assertion from leaving the chord held for
            // later tests.
            Native.UnregisterHotKey(holder.Handle, 77);
        }
    });

    [Fact]
    public void EscCancelsAndResetThenEnterSavesTheDefaults() => Ui.Run(() =>
    {
        var cancelled = Show(new HotkeySpec?[] { new(0, Keys.F9) });
        cancelled.TestRecord(0, Ctrl | Alt, Keys.K);
        // Escape closes the window without OK, and Result stays null even though a chord was
        // recorded.
        Key(Keys.Escape);
        Assert.True(cancelled.IsDisposed);
        Assert.NotEqual(DialogResult.OK, cancelled.DialogResult);
        Assert.Null(cancelled.Result);

        var reset = Show(new HotkeySpec?[] { new(0, Keys.F9) });
        Ui.Field<UiItem>(reset, "_reset").Click!();
        // Reset restores the defaults. Slot 2's default is Shift+PrtScn, whose status explains
        // that it skips the editor.
        Assert.Equal("Shift+PrtScn -> Ready – copies straight to the clipboard, no editor", reset.TestStatus(2));
        Key(Keys.Enter);
        Assert.Equal(DialogResult.OK, reset.DialogResult);
        Assert.Equal(AppSettings.DefaultHotkeys, reset.Result);
    });

    static SettingsForm Show(HotkeySpec?[] current)
    {
        // TopMost, Activate and SetForegroundWindow together make sure the synthetic key events
        // land on this window.
        var f = new SettingsForm(current) { TopMost = true };
        f.Show();
        f.Activate();
        Native.SetForegroundWindow(f.Handle);
        Ui.Pump(200);
        return f;
    }

    // A real key press and release, typed into the foreground window.
    static void Key(Keys key)
    {
        Native.keybd_event((byte)key, 0, 0, IntPtr.Zero);
        // Flag 2 is the Win32 key-up flag. The pair makes one full press.
        Native.keybd_event((byte)key, 0, 2, IntPtr.Zero);
        Ui.Pump(200);
    }
}
