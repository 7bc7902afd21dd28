namespace SnapMark;

/// <summary>
/// The tray's area recording: at most one session at a time. Toggle picks an area and starts
/// recording it, or stops the recording under way.
/// </summary>
internal static class Recording
{
    private static RecordingSession? _session;

    /// <summary>True from the start of a recording until its file is finished.</summary>
    public static bool IsActive => _session != null;

    /// <summary>Raised when a recording starts and when it has ended.</summary>
    public static event Action? StateChanged;

    /// <summary>Stops the running recording, or lets the user pick an area and records it.</summary>
    public static void Toggle()
    {
        if (_session != null) { _session.Stop(); return; }
        CaptureSession.BeginSelect(area =>
        {
            if (_session != null) return;
            var session = new RecordingSession(area);
            session.Ended += () =>
            {
                if (_session == session) _session = null;
                StateChanged?.Invoke();
            };
            _session = session;
            try { session.Start(); }
            catch (Exception e)
            {
                _session = null;
                MessageBox.Show("Couldn't start recording:\n\n" + e.Message, "SnapMark", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            StateChanged?.Invoke();
        }, CaptureMode.Record);
    }
}
