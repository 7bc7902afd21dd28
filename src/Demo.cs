using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;

namespace SnapMark;

/// <summary>
/// Generates the two README demo GIFs from the real app code — real overlay rendering,
/// real editor, one code path with the normal app (only the cursor is drawn in).
/// Creates <c>snapmark-capture.gif</c> (desktop, window highlights, drag-select with the magnifier)
/// and <c>snapmark-markup.gif</c> (Box, Step, Highlight, Arrow, Blur, Text, then the Copied toast),
/// plus <c>demo-log.txt</c>.
/// </summary>
internal static class Demo
{
    /// <summary>
    /// At 66 ms per frame, playback runs at roughly 15 frames per second.
    /// </summary>
    private const int FrameMs = 66;

    public static void Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var log = new List<string>();
        // Each demo catches its own failure, so one failing still lets the other run and the log
        // gets written.
        try { log.Add(CaptureDemo(Path.Combine(dir, "snapmark-capture.gif"))); }
        catch (Exception ex) { log.Add("capture demo FAILED: " + ex); }
        try { log.Add(MarkupDemo(Path.Combine(dir, "snapmark-markup.gif"))); }
        catch (Exception ex) { log.Add("markup demo FAILED: " + ex); }
        File.WriteAllLines(Path.Combine(dir, "demo-log.txt"), log);
    }

    // ---------------------------------------------------------------- the "screen"

    // The report page — headline, revenue card, account number, export button, table
    // (the objects the demo circles / blurs).
    private static Bitmap Report(int w, int h)
    {
        var b = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(b);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(Color.FromArgb(246, 247, 250));
        using var hb = new SolidBrush(Color.FromArgb(28, 37, 65));
        g.FillRectangle(hb, 0, 0, w, 60);
        using var titleFont = new Font("Segoe UI", 16f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var textFont = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel);
        g.DrawString("Quarterly Report", titleFont, Brushes.White, 24f, 18f);
        // revenue card and account number (points match what the markup demo circles)
        g.FillRectangle(Brushes.White, 40, 130, 430, 100);
        g.DrawString("Revenue  $1,284,000", titleFont, Brushes.Black, 60f, 150f);
        g.DrawString("Up 12% vs. last quarter", textFont, Brushes.DimGray, 60f, 185f);
        // The text sits at 610,135, inside the Blur drag from 604,128 to 830,160.
        g.DrawString("Account #  0042-7781-3359", textFont, Brushes.Black, 610f, 135f);
        // export button
        using (var bp = new SolidBrush(Color.FromArgb(0, 120, 215)))
        using (var gp = Gfx.RoundRect(new RectangleF(840, 200, 120, 36), 6f))
            g.FillPath(bp, gp);
        g.DrawString("Export", titleFont, Brushes.White, 870f, 207f);
        // table rows
        for (int i = 0; i < 6; i++)
        {
            g.FillRectangle(i % 2 == 0 ? Brushes.White : Brushes.WhiteSmoke, 40, 300 + i * 34, 920, 34);
            g.DrawString($"Row {i + 1}    Region {(char)('A' + i)}    {(i + 3) * 1170:N0}", textFont, Brushes.Black, 52f, 308 + i * 34);
        }
        return b;
    }

    // Full-size desktop with the report window and a Notes window.
    private static Bitmap Desktop(int w, int h, out Rectangle reportWin, out Rectangle notesWin)
    {
        var d = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(d);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.FromArgb(52, 72, 140));
        reportWin = new Rectangle(140, 120, 1260, 840);
        notesWin = new Rectangle(1480, 300, 340, 420);

        void Window(Rectangle r, string caption, Bitmap content)
        {
            // The shadow is drawn before the clip is set so it can fall outside the window.
            Theme.Shadow(g, r, 14, 30, 160);
            using var gp = Gfx.RoundRect(r, 14);
            // Clipping to the rounded path keeps the fills inside the corners. The clip is reset
            // after each window so the next shadow is not cut off.
            g.SetClip(gp);
            g.FillRectangle(Brushes.White, r);
            using (var tb = new SolidBrush(Color.FromArgb(243, 244, 247)))
                g.FillRectangle(tb, r.X, r.Y, r.Width, 64);
            using var tf = new Font("Segoe UI", 22f, FontStyle.Regular, GraphicsUnit.Pixel);
            g.DrawString(caption, tf, Brushes.Black, r.X + 24, r.Y + 18);
            // Content fills the window below the title bar.
            if (content != null) g.DrawImage(content, new Rectangle(r.X, r.Y + 64, r.Width, r.Height - 64));
            g.ResetClip();
        }
        using (var report = Report(1000, 620)) Window(reportWin, "Quarterly Report — Analytics", report);
        using (var notes = new Bitmap(340, 356))
        using (var ng = Graphics.FromImage(notes))
        {
            ng.Clear(Color.FromArgb(255, 250, 215));
            using var nf = new Font("Segoe UI", 20f, FontStyle.Regular, GraphicsUnit.Pixel);
            ng.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            ng.DrawString("To do\n• Send report\n• Check export\n• Team sync 3pm", nf, Brushes.Black, 22, 20);
            Window(notesWin, "Notes", notes);
        }
        return d;
    }

    // ---------------------------------------------------------------- pointer performers
    // Baked into the frames (the recorder can't see the real OS cursor). Small and traditional
    // so they read as "where the user is pointing" rather than a UI placeholder.

    private static void Arrow(Graphics g, PointF p, float k)
    {
        // The pointer outline is in 96-DPI units with its tip at the origin. It is scaled by k and
        // offset so the tip sits on p.
        var pts = new[] { new PointF(0, 0), new PointF(0, 17), new PointF(4.2f, 13), new PointF(7, 19.5f), new PointF(9.4f, 18.4f), new PointF(6.6f, 12), new PointF(12, 12) }
            .Select(t => new PointF(p.X + t.X * k, p.Y + t.Y * k)).ToArray();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var fill = new SolidBrush(Color.White);
        using var pen = new Pen(Color.Black, 1.3f * k) { LineJoin = LineJoin.Round };
        g.FillPolygon(fill, pts);
        g.DrawPolygon(pen, pts);
    }

    // White crosshair, two-pass (white then black) so it always reads on the desktop.
    private static void Cross(Graphics g, PointF p, float k)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pw = new Pen(Color.White, 3.2f * k);
        using var pk = new Pen(Color.Black, 1.2f * k);
        float s = 9 * k;
        foreach (var pen in new[] { pw, pk })
        {
            g.DrawLine(pen, p.X - s, p.Y, p.X + s, p.Y);
            g.DrawLine(pen, p.X, p.Y - s, p.X, p.Y + s);
        }
    }

    // Amber ring at the press point.
    private static void Click(Graphics g, PointF p, float k)
    {
        float r = 16 * k;
        using var fill = new SolidBrush(Color.FromArgb(70, 255, 200, 0));
        using var pen = new Pen(Color.FromArgb(210, 255, 170, 0), 2.5f * k);
        g.FillEllipse(fill, p.X - r, p.Y - r, r * 2, r * 2);
        g.DrawEllipse(pen, p.X - r, p.Y - r, r * 2, r * 2);
    }

    // Eased interpolation from a to b over 'frames' frames.
    private static IEnumerable<PointF> Ease(PointF a, PointF b, int frames)
    {
        for (int i = 1; i <= frames; i++)
        {
            float t = i / (float)frames;
            // This is an ease-in-out quadratic. With frames = 4, t runs 0.125, 0.5, 0.875, 1, so
            // it lands exactly on b. It never yields a itself, and frames ≤ 0 yields nothing.
            t = t < 0.5f ? 2 * t * t : 1 - (float)Math.Pow(-2 * t + 2, 2) / 2;
            yield return new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }
    }

    // ---------------------------------------------------------------- demo 1: capture

    private static string CaptureDemo(string path)
    {
        var desk = Desktop(1920, 1200, out var reportWin, out var notesWin);
        var screen = new Rectangle(0, 0, 1920, 1200);
        try
        {
            var shots = new List<Rectangle> { notesWin, reportWin, screen };
            // The session gets its own copy of the desktop. desk stays usable for the
            // plain-desktop frames and is disposed separately in finally.
            using var session = new CaptureSession(new Bitmap(desk), screen, shots, _ => { });
            using var overlay = new OverlayForm(session, screen);
            // The pointer shapes are sized for 96 DPI. At 144 DPI, k = 1.5.
            float k = overlay.DeviceDpi / 96f;
            using var frame = new Bitmap(1920, 1200, PixelFormat.Format32bppPArgb);
            // 960×600 is exactly half of the 1920×1200 frame.
            using var clip = new Clip(path, 960, 600);

            void AddFrame(PointF cursor, bool down = false, int delay = FrameMs, bool overlayOn = true)
            {
                using var g = Graphics.FromImage(frame);
                if (overlayOn)
                {
                    // The move is applied before rendering so that this frame's highlight follows
                    // the cursor.
                    session.PointerMove(Point.Round(cursor));
                    session.Render(g, overlay);
                    // The click ring goes down first so the crosshair draws on top of it.
                    if (down) Click(g, cursor, k);
                    Cross(g, cursor, k);
                }
                else
                {
                    g.DrawImage(desk, 0, 0, 1920, 1200);
                    Arrow(g, cursor, k);
                }
                clip.Add(frame, delay);
            }

            var p = new PointF(1500, 980);
            // With the overlay off, the frame is the bare desktop with the arrow pointer and no
            // session rendering.
            AddFrame(p, false, 900, false);                // the real desktop, breathing room
            AddFrame(p, false, 500);
            // cursor walks to the Notes caption — the overlay comes up, dims, windows highlight
            foreach (var q in Ease(p, new PointF(1650, 520), 10)) AddFrame(q);
            AddFrame(new PointF(1650, 520), false, 700);   // highlight Notes
            // move to the report and highlight it
            foreach (var q in Ease(new PointF(1650, 520), new PointF(900, 700), 12)) AddFrame(q);
            AddFrame(new PointF(900, 700), false, 700);    // highlight the report
            // cursor to the report's top-left, press, drag to its bottom-right
            var a = new PointF(300, 300);
            foreach (var q in Ease(new PointF(900, 700), a, 10)) AddFrame(q);
            // The press is sent before the first down frame. The following AddFrame calls only move
            // the pointer, so the drag never releases and the clip ends mid-selection.
            session.PointerDown(Point.Round(a), MouseButtons.Left);
            AddFrame(a, true, 250);
            var b = new PointF(1180, 620);
            foreach (var q in Ease(a, b, 22)) AddFrame(q, true);
            AddFrame(b, true, 1600);                       // hold on the magnifier
            return $"capture demo: {clip.Frames} frames, {960}×{600}";
        }
        finally
        {
            desk.Dispose();
        }
    }

    // ---------------------------------------------------------------- demo 2: markup

    private static string MarkupDemo(string path)
    {
        bool savedThemeDark = Theme.IsDark;
        Theme.Force(false);          // light chrome tints for this run, restored in finally
        var ed = new EditorForm(Report(1000, 620)) { AutoSaveOnClose = false, TopMost = true };
        try
        {
            ed.Show();
            var wa = Screen.PrimaryScreen!.WorkingArea;
            ed.Bounds = new Rectangle(wa.X + 40, wa.Y + 40, 1700, 1080);
            ed.SetTool(Tool.Select); Pump(400);            // lay out, first frame
            float k = ed.DeviceDpi / 96f;
            var b = ed.Bounds;
            var area = new Rectangle(b.X + 13, b.Y + 2, b.Width - 26, b.Height - 13 - 2); // client, minus the DWM border ring
            // If the bounds stay 1700×1080, area is 1674×1065 and the clip is 837×532. Integer
            // division drops the half pixel.
            int gw = area.Width / 2;                       // half-size clip
            int gh = area.Height / 2;
            using var raw = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppPArgb);
            using var clip = new Clip(path, gw, gh);
            var cursor = new PointF(area.X + area.Width * 0.75f, area.Y + area.Height * 0.80f);
            bool cross = false;

            void AddFrame(bool down = false, int delay = FrameMs)
            {
                // The repaint goes through the message loop; pump it here (while the cursor is
                // still parked at its SOURCE position) so we capture the new frame — then the
                // cursor jump behaves like a real next frame.
                var sw = Stopwatch.StartNew();
                ed.TestRefresh();
                // Keeps pumping messages for about 56 ms, just under one 66 ms frame, so the
                // repaint lands before the grab.
                while (sw.ElapsedMilliseconds < 56) { Application.DoEvents(); Thread.Sleep(5); }
                using (var g = Graphics.FromImage(raw))
                {
                    // This grabs real screen pixels, which is why the editor is TopMost. Anything
                    // covering the area would end up in the frame.
                    g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                    var c = new PointF(cursor.X - area.X, cursor.Y - area.Y);
                    if (down) Click(g, c, k);
                    if (cross) Cross(g, c, k); else Arrow(g, c, k);
                }
                clip.Add(raw, delay);
            }
            void MoveTo(PointF target, int frames, bool down = false)
            {
                // cursor is updated on every step, so the next MoveTo starts from wherever this
                // one stopped.
                foreach (var q in Ease(cursor, target, frames)) { cursor = q; AddFrame(down); }
            }
            PointF ToScreen(float x, float y) => ed.TestImageToScreen(new PointF(x, y));

            // open up on the report, cursor hanging loose at the bottom-right
            AddFrame(delay: 900);
            // --- Box: around the Revenue card -------------------------------------
            Rectangle ToolRect(Tool t) => ed.TestToolScreenRect(t);
            static PointF Center(Rectangle r) => new(r.X + r.Width / 2f, r.Y + r.Height / 2f);
            void Pick(Tool t) { cross = false; MoveTo(Center(ToolRect(t)), 9); ed.SetTool(t); AddFrame(down: true, delay: 180); }
            void Drag(PointF a, PointF b, int frames)
            {
                cross = true;
                MoveTo(ToScreen(a.X, a.Y), 8);
                // The editor takes image coordinates here, while the drawn cursor uses screen
                // coordinates from ToScreen.
                ed.PointerDown(a, MouseButtons.Left);      // == a real mouse-down on the canvas
                AddFrame(true);
                for (int i = 1; i <= frames; i++)
                {
                    float t = i / (float)frames;
                    var im = new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                    ed.PointerMove(im);
                    // The cursor follows the image point linearly during a drag, not eased, so it
                    // stays on the shape's moving corner.
                    cursor = ToScreen(im.X, im.Y);
                    AddFrame(true);
                }
                ed.PointerUp(b);
                ed.TestDeselect();                         // Esc / click empty: back to the Select arrow
                AddFrame(delay: 260);
            }
            Pick(Tool.Box);
            Drag(new PointF(40, 128), new PointF(472, 232), 14);           // the Revenue card
            // --- Step: no drag — click-and-drop at the card's left ----------------
            Pick(Tool.Step);
            void Drop(PointF imgP)
            { cross = true; MoveTo(ToScreen(imgP.X, imgP.Y), 8); ed.PointerDown(imgP, MouseButtons.Left); ed.PointerUp(imgP); AddFrame(down: true, delay: 240); }
            Drop(new PointF(32, 128));
            Drop(new PointF(32, 300));
            // --- Highlight: drag a QUICK sweep across the first table row ---------
            Pick(Tool.Highlight);
            Drag(new PointF(40, 302), new PointF(470, 332), 10);
            // --- Arrow: grab a point, drag it up at the report ---------------------
            Pick(Tool.Arrow);
            Drag(new PointF(720, 400), new PointF(492, 222), 14);
            // --- Blur: over the account number -------------------------------------
            Pick(Tool.Blur);
            Drag(new PointF(604, 128), new PointF(830, 160), 10);          // "Account #  0042-7781-3359"
            // --- Text: click, type ----------------------------------------------------
            Pick(Tool.Text);
            cross = false;
            const string Typed = "Click Export first";
            MoveTo(ToScreen(520, 410), 8);
            ed.BeginTextEdit(null, new PointF(520, 410));
            AddFrame(down: true, delay: 200);
            for (int i = 1; i <= Typed.Length; i++)
            {
                // The text grows one character per frame. "Click Export first" is 18 characters,
                // so it takes 18 frames.
                ed.SetEditingText(Typed[..i]);
                AddFrame(false, FrameMs);
            }
            ed.CommitText();
            ed.TestDeselect();                             // ends in the Select tool
            AddFrame(delay: 300);                          // the text sits on the report
            // --- the Copy button and the Copied flash -------------------------------
            MoveTo(Center(ed.TestCopyScreenRect), 12);
            ed.TestToast("Copied to clipboard — paste it anywhere");
            // Pumping before the grab lets the toast paint before the closing frame is captured.
            Pump(260);                                     // the real flash has time to show
            AddFrame(down: true, delay: 2200);             // end on the toast, lingering
            return $"markup demo: {clip.Frames} frames, {gw}×{gh}";
        }
        finally
        {
            ed.Close();
            ed.Dispose();
            // The theme is restored only after the editor is closed and disposed.
            Theme.Force(savedThemeDark);
        }
    }

    private static void Pump(int ms)   // let WM_PAINT / control animations run without blocking
    {
        var sw = Stopwatch.StartNew();
        // Sleeping between pumps keeps the wait from spinning the CPU.
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    // ---------------------------------------------------------------- GIF target

    private sealed class Clip : IDisposable
    {
        private readonly FileStream _fs;
        private readonly GifEncoder _gif;
        private readonly int _w, _h;
        public int Frames;

        public Clip(string path, int w, int h)
        {
            _w = w; _h = h;
            _fs = File.Create(path);
            _gif = new GifEncoder(_fs, w, h);
        }

        public void Add(Bitmap full, int delayMs = FrameMs)
        {
            // downscale to GIF size
            using var small = new Bitmap(_w, _h, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(small))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // SourceCopy writes the scaled pixels straight in instead of blending them over
                // the new, transparent bitmap.
                g.CompositingMode = CompositingMode.SourceCopy;
                using var wrap = new ImageAttributes();
                // Flip-tiling the source stops bicubic sampling from pulling in transparent pixels
                // past the bitmap edge, which would darken the border of each downscaled frame.
                wrap.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(full, new Rectangle(0, 0, _w, _h), 0, 0, full.Width, full.Height, GraphicsUnit.Pixel, wrap);
            }
            var data = small.LockBits(new Rectangle(0, 0, _w, _h), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            var px = new int[_w * _h];
            // Copies row by row because Stride can be wider than width × 4 bytes. px ends up
            // tightly packed, with _w ints per row.
            for (int y = 0; y < _h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, px, y * _w, _w);
            small.UnlockBits(data);
            // Forces alpha to 255 on every pixel handed to the encoder. The colour bytes stay as
            // the premultiplied values were stored, so a frame must already be fully painted for
            // its colours to come out right.
            for (int i = 0; i < px.Length; i++) px[i] |= unchecked((int)0xFF000000);   // opaque
            _gif.AddFrame(px, delayMs);
            Frames++;
        }

        public void Dispose()
        {
            // Finish writes to _fs, so it must run before the stream is disposed.
            _gif.Finish();
            _fs.Dispose();
        }
    }
}
