using System.Diagnostics;

namespace SnapMark;

/// <summary>
/// One area being recorded to "SnapMark yyyy-MM-dd HH.mm.ss.gif" in the captures folder: the
/// bar with its clock and Stop, and the recorder. Stop finishes the file off the UI thread,
/// then shows it (or the error that ended the recording).
/// </summary>
internal sealed class RecordingSession
{
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    /// <summary>
    /// The clock's tick. The overlay has only just been hidden when a session starts, so the
    /// first tick, not Start, begins the grabbing: by then the screen has repainted beneath it.
    /// </summary>
    private const int TickMs = 250;

    private readonly string _path;
    private readonly RecordingBar _bar;
    private readonly ScreenRecorder _recorder;
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = TickMs };
    private readonly Stopwatch _clock = new();
    private bool _stopping;

    /// <summary>Raised on the UI thread once the file is finished and the bar closed.</summary>
    public event Action? Ended;

    /// <summary>Keeps a window out of screen grabs, where the system supports it.</summary>
    public static void ExcludeFromCapture(IntPtr hwnd) => Native.SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);

    public RecordingSession(Rectangle area)
    {
        _path = Path.Combine(EditorForm.CapturesFolder, $"SnapMark {DateTime.Now:yyyy-MM-dd HH.mm.ss}.gif");
        _bar = new RecordingBar(this, area);
        _recorder = new ScreenRecorder(area, _path);
        _tick.Tick += (_, _) => OnTick();
    }

    /// <summary>Shows the bar; recording begins a moment later.</summary>
    public void Start()
    {
        Directory.CreateDirectory(EditorForm.CapturesFolder);
        _bar.Show();
        _tick.Start();
    }

    private void OnTick()
    {
        if (!_clock.IsRunning)
        {
            _recorder.Start();
            _clock.Start();
        }
        _bar.Elapsed = _clock.Elapsed;
        // A recorder that died (disk full, say) ends the session instead of ticking on.
        if (_recorder.Error != null) Stop();
    }

    /// <summary>
    /// Ends the recording: the bar shows "Saving…" while the file is finished off the UI
    /// thread, then closes; the file is shown in Explorer, or the error in a message box.
    /// </summary>
    public async void Stop()
    {
        if (_stopping) return;
        _stopping = true;
        _tick.Dispose();
        _bar.Saving = true;
        // Stopped before it started (within the start delay): nothing to finish.
        bool started = _clock.IsRunning;
        if (started) await Task.Run(_recorder.Stop);
        _bar.Close();
        _bar.Dispose();
        Ended?.Invoke();

        if (!started) return;
        if (_recorder.Error is { } e)
        {
            MessageBox.Show("The recording stopped with an error:\n\n" + e.Message, "SnapMark", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try { Process.Start("explorer.exe", $"/select,\"{_path}\""); }
        catch { /* the file is saved; showing it is a courtesy */ }
    }
}
