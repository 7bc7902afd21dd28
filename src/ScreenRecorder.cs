using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SnapMark;

/// <summary>
/// Records a rectangle of the screen to an animated GIF. A background thread grabs the area
/// about <see cref="Fps"/> times a second and encodes as it goes: each frame is written once
/// the next grab's time gives its delay, so the GIF plays at the pace it was recorded even
/// when grabbing falls behind.
/// </summary>
internal sealed class ScreenRecorder
{
    private readonly Rectangle _area;
    private readonly string _path;
    private readonly ManualResetEventSlim _stop = new();
    private Thread? _thread;
    private int _frames;

    /// <summary>Frames a second the grabbing aims at.</summary>
    public int Fps { get; } = 10;

    /// <summary>Frames grabbed so far.</summary>
    public int FramesCaptured => Volatile.Read(ref _frames);

    /// <summary>What ended the recording early, if anything; the thread never throws.</summary>
    public Exception? Error { get; private set; }

    public ScreenRecorder(Rectangle area, string path)
    {
        _area = area;
        _path = path;
    }

    /// <summary>Starts grabbing on a background thread.</summary>
    public void Start()
    {
        if (_thread != null) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "SnapMark recorder" };
        _thread.Start();
    }

    /// <summary>Ends the grabbing; returns once the last frame and the file are written.</summary>
    public void Stop()
    {
        _stop.Set();
        _thread?.Join();
    }

    private void Run()
    {
        try
        {
            int w = _area.Width, h = _area.Height;
            using var fs = File.Create(_path);
            var gif = new GifEncoder(fs, w, h);
            using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            // Two buffers: the frame waiting for its delay, and the one being grabbed.
            int[] pending = new int[w * h], grab = new int[w * h];
            long pendingAt = -1;
            long interval = 1000 / Fps;
            var clock = Stopwatch.StartNew();
            long due = 0;

            while (true)
            {
                long now = clock.ElapsedMilliseconds;
                g.CopyFromScreen(_area.Location, Point.Empty, _area.Size, CopyPixelOperation.SourceCopy);
                Read(bmp, grab);
                Interlocked.Increment(ref _frames);
                if (pendingAt >= 0) gif.AddFrame(pending, (int)(now - pendingAt));
                (pending, grab) = (grab, pending);
                pendingAt = now;

                // Next grab on the fixed beat; a late one starts at once and drops the beats missed.
                due += interval;
                long wait = due - clock.ElapsedMilliseconds;
                if (wait < 0) { due = clock.ElapsedMilliseconds; wait = 0; }
                if (_stop.Wait((int)wait)) break;
            }

            // The last frame stays up at least one beat, so a quick stop doesn't flash it.
            gif.AddFrame(pending, (int)Math.Max(interval, clock.ElapsedMilliseconds - pendingAt));
            gif.Finish();
        }
        catch (Exception e)
        {
            Error = e;
        }
    }

    /// <summary>Copies the bitmap's pixels, row by row since the stride may be padded.</summary>
    private static void Read(Bitmap bmp, int[] into)
    {
        int w = bmp.Width, h = bmp.Height;
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, into, y * w, w);
        }
        finally { bmp.UnlockBits(data); }
    }
}
