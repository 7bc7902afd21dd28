using System.Runtime.InteropServices;

namespace SnapMark;

/// <summary>The Windows calls SnapMark makes. Here user32 and dwmapi are the stand-ins in stubs/,
/// loaded by Mono from the program's folder as libuser32.so and libdwmapi.so.</summary>
internal static class Native
{
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>Bit 0x8000 is set while the key is held down.</summary>
    [DllImport("user32.dll")]
    public static extern short GetKeyState(int nVirtKey);

    /// <summary>False when the chord is already taken, by this program or another.</summary>
    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>Presses (dwFlags 0) or releases (KEYEVENTF_KEYUP, 2) a key, as if typed.</summary>
    [DllImport("user32.dll")]
    public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, IntPtr dwExtraInfo);

    /// <summary>Hides a window from screen grabs where the system can.</summary>
    [DllImport("user32.dll")]
    public static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    /// <summary>The screen rectangles of the visible, non-minimised top-level windows in z-order,
    /// topmost first, so the first one holding a point is the window seen there.</summary>
    public static List<Rectangle> TopLevelWindows()
    {
        var list = new List<Rectangle>();
        // Held in a local for the whole call, so the collector can't take the delegate the native
        // side is calling back into.
        EnumWindowsProc proc = (h, _) =>
        {
            if (IsWindowVisible(h) && !IsIconic(h) && GetWindowRect(h, out var r))
                list.Add(Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom));
            return true;
        };
        EnumWindows(proc, IntPtr.Zero);
        GC.KeepAlive(proc);
        return list;
    }
}
