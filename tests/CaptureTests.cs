/*
 * Drives screen capture from start to finish through the tray menu and the overlay's own mouse
 * handlers. It also covers area recording into a GIF, a round trip through the GIF encoder, and
 * the capture session's pointer rules, which run against a synthetic frozen screen instead of real
 * pixels. Frame paints each pixel with its own screen position, and Where reads that position back
 * from a crop's top-left pixel, so a callback can report exactly which rectangle was cut. Board
 * puts a known topmost window on screen to be captured. Drag and Mouse call the overlay's
 * protected mouse handlers through reflection. The UI tests run their bodies through Ui.Run.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SnapMark.Tests;

/// <summary>Capture to clipboard, area recording, the GIF encoder and the overlay's pointer rules.</summary>
public sealed class CaptureTests
{
    /// <summary>
    /// Captures a known picture with "Capture to clipboard", checks that the toast reports a copy,
    /// then clicks the toast and expects an editor whose flattened image matches the picture pixel
    /// for pixel.
    /// </summary>
    [Fact]
    public void CaptureToClipboard_ToastClickOpensEditorWithTheCapturedPixels()
    {
        Ui.Run(() =>
        {
            // The area sits inside the virtual screen, and Drag maps it into the overlay's
            // coordinates.
            var area = new Rectangle(300, 200, 120, 80);
            using var pic = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
            // Every channel stays within 0..255, so FromArgb accepts each value: x reaches 119 for
            // red 238, y reaches 79 for green 237, and blue is masked to 8 bits.
            for (int y = 0; y < pic.Height; y++)
                for (int x = 0; x < pic.Width; x++)
                    pic.SetPixel(x, y, Color.FromArgb(x * 2, y * 3, (x * y) & 255));
            // The board has to be on screen and painted before the tray click, because the overlay
            // freezes whatever the screen shows at that moment.
            Board(area, pic);

            var tray = Ui.Tray(out _, out _);
            Ui.Click(tray, "Capture to clipboard");
            // The overlay opened by the tray click receives one drag that covers exactly the
            // board's area.
            Drag(Ui.Open<OverlayForm>()!, area);

            var toast = QuickToast.Current;
            Assert.True(toast is { Visible: true });
            // The toast's private _copied flag records that the clipboard copy succeeded, so this
            // is a different state from the error toast tested below.
            Assert.True(Ui.Field<bool>(toast!, "_copied"));
            // (20, 20) is a point inside the toast. The left click dismisses the toast and opens
            // the editor.
            Mouse(toast!, "OnMouseClick", MouseButtons.Left, new Point(20, 20));

            Assert.Null(QuickToast.Current);
            using var flat = Ui.Open<EditorForm>()!.Flatten();
            // Comparing the whole ARGB arrays proves the capture took the board's pixels, with no
            // offset or scaling.
            Assert.Equal(Argb(pic), Argb(flat));
        });
    }

    [Fact]
    public void FailedCopy_ToastShowsTheError()
    {
        Ui.Run(() =>
        {
            // A disposed bitmap is used as input that the copy cannot read, so TryCopy has to fail
            // and hand back a message that is not blank.
            var gone = new Bitmap(8, 8);
            gone.Dispose();
            Assert.False(ClipboardImage.TryCopy(gone, out var error));
            Assert.False(string.IsNullOrWhiteSpace(error));

            // With false as the copied flag and the error passed in, the toast is expected to
            // switch to its failure title and show the error text as its detail.
            QuickToast.ShowFor(new Bitmap(40, 30), false, error, TrayContext.OpenEditor);
            var toast = QuickToast.Current!;
            Assert.True(toast.Visible);
            Assert.Equal("Couldn't copy to clipboard", Ui.Field<string>(toast, "_title"));
            Assert.Equal(error, Ui.Field<string>(toast, "_detail"));
        });
    }

    /// <summary>
    /// Records the board while it changes colour, then checks that the saved GIF lands in the
    /// captures folder, is the area's size and shows only the board's colours.
    /// </summary>
    [Fact]
    public void RecordArea_WritesAGifOfTheAreaAndShowsIt()
    {
        var explorer = new Ui.FakeExplorer();
        string? shown = null;
        var states = new List<bool>();
        // Each time StateChanged fires, the handler stores IsActive, so the list shows the order
        // of the state changes: [true] once recording starts, and [true, false] once it stops.
        Action onState = () => states.Add(Recording.IsActive);
        Recording.StateChanged += onState;
        var area = new Rectangle(400, 300, 160, 120);
        var colours = new[] { Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Magenta, Color.Cyan };
        try
        {
            Ui.Run(() =>
            {
                var board = Board(area, null);
                var tray = Ui.Tray(out _, out _);
                Ui.Click(tray, "Record area");
                Drag(Ui.Open<OverlayForm>()!, area);
                // The recording bar showing up is the sign that recording has begun after the
                // drag.
                Assert.True(Ui.Until(() => Ui.Open<RecordingBar>()?.Visible == true));
                Assert.Equal(new[] { true }, states);

                // Six colours, each held for a 250 ms pump, give the recorder about 1.5 s of
                // frames in which the centre pixel changes.
                foreach (var c in colours) { board.BackColor = c; Ui.Pump(250); }
                Ui.Click(tray, "Stop recording");
                // Stopping has to finish encoding before IsActive turns false, so the wait allows
                // up to 15 s.
                Assert.True(Ui.Until(() => !Recording.IsActive, 15000));
                // The fake explorer gives back the argument it was called with, "/select,"
                // followed by the GIF's path.
                shown = explorer.Shown();
            });
            Assert.Equal(new[] { true, false }, states);

            Assert.StartsWith("/select,", shown);
            string gif = shown!.Substring("/select,".Length);
            Assert.Equal(EditorForm.CapturesFolder, Path.GetDirectoryName(gif));
            using var img = Image.FromFile(gif);
            Assert.Equal(area.Size, img.Size);
            int frames = img.GetFrameCount(FrameDimension.Time);
            // Three frames is the least this test accepts from a 1.5 s recording.
            Assert.True(frames >= 3, $"{frames} frames");
            // The frames show the board (the area, not elsewhere) as it changed.
            var seen = new HashSet<int>();
            for (int i = 0; i < frames; i++)
            {
                img.SelectActiveFrame(FrameDimension.Time, i);
                // Only the centre pixel is sampled. It lies well inside the board, away from any
                // edge.
                seen.Add(((Bitmap)img).GetPixel(area.Width / 2, area.Height / 2).ToArgb());
            }
            // Every colour seen has to be one of the board's colours, which rules out frames taken
            // from somewhere else on the screen. The next line then requires at least two distinct
            // colours, so the recording has to show the change.
            Assert.Subset(new HashSet<int>(colours.Select(c => c.ToArgb())), seen);
            Assert.True(seen.Count >= 2);
        }
        finally
        {
            // Cleanup runs in finally, so a failed assertion still removes the fake explorer and
            // the event handler.
            explorer.Dispose();
            Recording.StateChanged -= onState;
        }
    }

    /// <summary>
    /// Encodes three 80×60 frames and decodes them again. A frame with at most 256 colours has to
    /// come back exactly; a frame with more colours may be off by up to 16 per channel.
    /// </summary>
    [Fact]
    public void GifEncoder_RoundTripsExactFramesAndReducesCrowdedOnes()
    {
        const int w = 80, h = 60;
        var rnd = new Random(7);
        // The seeded Random(7) makes the palette the same on every run. It holds 256 entries,
        // pinned to black at index 0 and white at index 1, and 256 is as many colours as one GIF
        // colour table can hold.
        var palette = Enumerable.Range(0, 256).Select(i => i == 0 ? 0 : i == 1 ? 0xFFFFFF : rnd.Next(0x1000000)).ToArray();
        // Random indices make LZW run past 4095 codes, so the table is cleared mid-frame.
        var noisy = Enumerable.Range(0, w * h).Select(_ => palette[rnd.Next(256)]).ToArray();
        // One flat colour across the whole frame is the smallest case.
        var flat = Enumerable.Repeat(0x336699, w * h).ToArray();
        // Red is x·3 (up to 237), green is y·4 (up to 236) and blue is ((x+y)·2) mod 256, so the
        // frame holds far more than 256 colours and the encoder has to reduce them.
        var crowded = Enumerable.Range(0, w * h).Select(i => (i % w) * 3 << 16 | (i / w) * 4 << 8 | (i % w + i / w) * 2 % 256).ToArray();

        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".gif");
        try
        {
            using (var fs = File.Create(file))
            {
                var gif = new GifEncoder(fs, w, h);
                // Every frame is added with the same delay value, 100, and Finish has to run
                // before the stream is closed.
                foreach (var f in new[] { noisy, flat, crowded }) gif.AddFrame(f, 100);
                gif.Finish();
            }
            using var img = Image.FromFile(file);
            Assert.Equal(3, img.GetFrameCount(FrameDimension.Time));
            img.SelectActiveFrame(FrameDimension.Time, 0);
            // The source frames are plain RGB with no alpha, and the decoded pixels are opaque, so
            // an alpha of 0xFF is added before comparing.
            Assert.Equal(noisy.Select(c => c | unchecked((int)0xFF000000)), Argb((Bitmap)img));
            img.SelectActiveFrame(FrameDimension.Time, 1);
            Assert.Equal(flat.Select(c => c | unchecked((int)0xFF000000)), Argb((Bitmap)img));
            img.SelectActiveFrame(FrameDimension.Time, 2);
            var got = Argb((Bitmap)img);
            for (int i = 0; i < got.Length; i++)
                for (int shift = 0; shift < 24; shift += 8)
                    Assert.InRange((got[i] >> shift & 255) - (crowded[i] >> shift & 255), -16, 16);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ScreenRecorder_UnwritableFile_ReportsErrorAfterStop()
    {
        // The folder named by a new Guid does not exist, so the GIF file cannot be created.
        var rec = new ScreenRecorder(new Rectangle(0, 0, 40, 30), Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x.gif"));
        rec.Start();
        rec.Stop();
        // The failure has to show up in Error after Stop, as an IOException or a subtype of it,
        // rather than being thrown out of Start or Stop.
        Assert.IsAssignableFrom<IOException>(rec.Error);
    }

    // Windows: the first holds (250,150) with the second and reaches off the screen's top-left.
    [Theory]
    [InlineData(250, 150, 253, 153, "0,0,300,200")]       // 3 px is a click: the first window, clipped
    [InlineData(250, 150, 254, 152, "250,150,5,3")]       // 4 px drags; 5×3 is kept
    [InlineData(250, 150, 254, 151, "")]                  // 5×2 is dropped
    [InlineData(500, 450, 500, 450, "200,100,400,400")]   // only the second window
    [InlineData(1000, 800, 1000, 800, "0,0,1600,900")]    // no window: the monitor, clipped
    [InlineData(-20, 890, 30, 2000, "0,890,31,10")]       // clamped to the virtual screen
    public void CaptureSession_PointerRules(int x0, int y0, int x1, int y1, string expected)
    {
        // Reads the result back from the cropped frame through Where, so each case states the
        // exact rectangle the session cut.
        Ui.Run(() =>
        {
            Rectangle? got = null;
            // Clipped to the virtual screen, the first window is (0,0,300,200). The second covers
            // x from 200 to 600 and y from 100 to 500, so (250,150) lies in both and (500,450)
            // lies only in the second.
            var windows = new List<Rectangle> { new(-100, -100, 400, 300), new(200, 100, 400, 400) };
            // The callback records where the crop came from and then disposes it, so the crop is
            // owned by the callback.
            var s = new CaptureSession(Frame(), Vs, windows, b => { got = Where(b); b.Dispose(); });
            s.PointerMove(new Point(x0, y0));
            s.PointerDown(new Point(x0, y0), MouseButtons.Left);
            // End points are inclusive. A drag from (250,150) to (254,152) gives 5×3. A drag from
            // (-20,890) to (30,2000) is clamped to (0,890) and (30,899), which gives 31×10.
            s.PointerMove(new Point(x1, y1));
            s.PointerUp(new Point(x1, y1), MouseButtons.Left);
            // The cursor stays inside the virtual screen even when the pointer was reported
            // outside it.
            Assert.True(Vs.Contains(s.Cursor), $"cursor {s.Cursor}");
            if (expected == "")
            {
                // Dropped: the session stays open and Enter takes the hovered window, clipped.
                Assert.Null(got);
                // After a dropped drag, the session's hover still holds the first window clipped
                // to the screen.
                Assert.Equal(new Rectangle(0, 0, 300, 200), s.Hover);
                s.ConfirmHover();
                Assert.Equal(s.Hover, got);
            }
            else Assert.Equal(expected, $"{got?.X},{got?.Y},{got?.Width},{got?.Height}");
        });
    }

    [Fact]
    public void CaptureSession_RightClickCancelsADrag()
    {
        // A right press during a left drag has to close the session without calling the callback,
        // and the frozen frame has to be disposed.
        Ui.Run(() =>
        {
            bool called = false;
            var frame = Frame();
            var s = new CaptureSession(frame, Vs, new List<Rectangle>(), _ => called = true);
            s.PointerDown(new Point(10, 10), MouseButtons.Left);
            s.PointerMove(new Point(100, 100));
            s.PointerDown(new Point(100, 100), MouseButtons.Right);
            Assert.False(called);
            // Closed: the frozen frame is released.
            Assert.ThrowsAny<ArgumentException>(() => frame.Width);
        });
    }

    // A virtual screen inside the (larger) monitor.
    static readonly Rectangle Vs = new(0, 0, 1600, 900);
    /// <summary>
    /// The position-encoded pixels of the 1,600×900 frame are built once and shared by every test
    /// that calls Frame.
    /// </summary>
    static int[]? _frame;

    /// <summary>A frozen screen whose pixels tell their own position (see Where).</summary>
    static Bitmap Frame()
    {
        // Red holds the low byte of x and green the low byte of y. Blue holds x>>8 in its low 3
        // bits and y>>8 above them, which fits because x>>8 is at most 6 and y>>8 at most 3. For
        // (300,200) the pixel is R=44, G=200, B=1.
        _frame ??= Enumerable.Range(0, Vs.Width * Vs.Height)
            .Select(i => { int x = i % Vs.Width, y = i / Vs.Width; return unchecked((int)0xFF000000) | (x & 255) << 16 | (y & 255) << 8 | (x >> 8) | (y >> 8) << 3; })
            .ToArray();
        // A new bitmap is returned on each call, because tests dispose it or check that it has
        // been disposed.
        var b = new Bitmap(Vs.Width, Vs.Height, PixelFormat.Format32bppArgb);
        var d = b.LockBits(new Rectangle(Point.Empty, b.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // The copy goes one row at a time at Scan0 + y·Stride, so padding at the end of each row
        // is respected.
        for (int y = 0; y < b.Height; y++) Marshal.Copy(_frame, y * b.Width, d.Scan0 + y * d.Stride, b.Width);
        b.UnlockBits(d);
        return b;
    }

    /// <summary>The screen rectangle a crop of Frame() was taken from.</summary>
    static Rectangle Where(Bitmap crop)
    {
        var c = crop.GetPixel(0, 0);
        // This undoes Frame's encoding: with R=44 and B=1, x = 44 | 1<<8 = 300. The width and
        // height come from the crop itself.
        return new Rectangle(c.R | (c.B & 7) << 8, c.G | (c.B >> 3) << 8, crop.Width, crop.Height);
    }

    /// <summary>
    /// Reads the pixels row by row into a flat row-major array, so whole images can be compared
    /// with one Assert.Equal.
    /// </summary>
    static int[] Argb(Bitmap b)
    {
        var px = new int[b.Width * b.Height];
        var d = b.LockBits(new Rectangle(Point.Empty, b.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < b.Height; y++) Marshal.Copy(d.Scan0 + y * d.Stride, px, y * b.Width, b.Width);
        b.UnlockBits(d);
        return px;
    }

    /// <summary>A borderless window of ours at a known place, painted with pic (or its BackColor).</summary>
    static Form Board(Rectangle at, Bitmap? pic)
    {
        // The window is borderless and topmost so its client area matches `at` exactly and nothing
        // covers it. It stays out of the taskbar.
        var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, TopMost = true, ShowInTaskbar = false, Bounds = at };
        if (pic != null)
            f.Paint += (_, e) => e.Graphics.DrawImage(pic, new Rectangle(Point.Empty, pic.Size), 0, 0, pic.Width, pic.Height, GraphicsUnit.Pixel);
        f.Show();
        // Bounds is set again after Show so the window ends up exactly at `at`.
        f.Bounds = at;
        // The pump gives the board time to paint before anything captures the screen.
        Ui.Pump(300);
        return f;
    }

    /// <summary>Drags over area on the overlay through its own mouse handling.</summary>
    static void Drag(OverlayForm o, Rectangle area)
    {
        // The overlay works in its own client coordinates, so the screen point has the overlay's
        // screen origin subtracted from it.
        var a = new Point(area.X - o.ScreenBounds.X, area.Y - o.ScreenBounds.Y);
        // The end point is the area's last pixel. The session counts end points inclusively, which
        // brings the size back to exactly area.Size.
        var b = new Point(a.X + area.Width - 1, a.Y + area.Height - 1);
        // A move with no buttons held comes first, as with a real pointer, so the overlay has a
        // hover position before the press.
        Mouse(o, "OnMouseMove", MouseButtons.None, a);
        Mouse(o, "OnMouseDown", MouseButtons.Left, a);
        Mouse(o, "OnMouseMove", MouseButtons.Left, b);
        Mouse(o, "OnMouseUp", MouseButtons.Left, b);
    }

    /// <summary>
    /// OnMouseMove, OnMouseDown and OnMouseUp are protected, so they are found and called through
    /// reflection with a single-click MouseEventArgs.
    /// </summary>
    static void Mouse(Control c, string handler, MouseButtons button, Point p) =>
        c.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(c, new object[] { new MouseEventArgs(button, 1, p.X, p.Y, 0) });
}
