namespace SnapMark;

/// <summary>A hidden window that owns the global shortcuts and raises <see cref="Pressed"/> with
/// a shortcut's id when its WM_HOTKEY arrives.</summary>
internal sealed class HotkeyWindow : NativeWindow, IDisposable
{
    const int WM_HOTKEY = 0x0312;
    const uint MOD_NOREPEAT = 0x4000;

    readonly List<int> _ids = new();
    // Never reused, so a press still queued for an unregistered shortcut matches nothing new.
    int _lastId;

    /// <summary>Raised on the UI thread with the id Register returned.</summary>
    public event Action<int>? Pressed;

    // Mono's CreateHandle throws on a null Caption.
    public HotkeyWindow() => CreateHandle(new CreateParams { Caption = "SnapMark hotkeys" });

    /// <summary>Registers mods (Alt 1, Ctrl 2, Shift 4, Win 8) + key; returns its id, or 0 when the
    /// chord is taken. Holding the keys fires once.</summary>
    public int Register(uint mods, Keys key)
    {
        int id = ++_lastId;
        if (!Native.RegisterHotKey(Handle, id, mods | MOD_NOREPEAT, (uint)key)) return 0;
        _ids.Add(id);
        return id;
    }

    /// <summary>Releases every chord registered here.</summary>
    public void UnregisterAll()
    {
        foreach (int id in _ids) Native.UnregisterHotKey(Handle, id);
        _ids.Clear();
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY) Pressed?.Invoke((int)m.WParam.ToInt64());
        base.WndProc(ref m);
    }

    /// <summary>Releases the chords and destroys the window.</summary>
    public void Dispose()
    {
        if (Handle == IntPtr.Zero) return;
        UnregisterAll();
        try { DestroyHandle(); }
        // Mono's X11 driver takes every window it destroys for a control's and throws for a plain
        // NativeWindow; the window is then let go, and the X server drops it when the program ends.
        catch (InvalidCastException) { ReleaseHandle(); }
    }
}
