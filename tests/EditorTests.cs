/*
 * Tests the editor form by calling its pointer methods directly and feeding keys through its
 * ProcessCmdKey by reflection. For clicks on painted buttons, wheel turns, panning and drag and
 * drop it sends real input through keybd_event and the xdotool program. Results are read from
 * private fields through Ui.Field. Open starts each editor on Base, a 400×300 white image with
 * black stripes on its right quarter, and the points given through P are image pixels, as the
 * pixel checks show. Modal drives common dialogs from a timer, because the dialog's modal loop
 * blocks the call that opened it.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;

namespace SnapMark.Tests;

/// <summary>The editor's jobs (markup, crop, undo, zoom, save, copy, drag out, new capture) and the rules they rest on.</summary>
public sealed class EditorTests
{
    /// <summary>
    /// A newly drawn mark gets this colour, and pixel checks on the box's edge compare against it.
    /// </summary>
    static readonly int Red = Color.FromArgb(0xFF, 0x3B, 0x30).ToArgb();

    /// <summary>
    /// Draws one mark with each tool and checks the kinds and order of the marks, the Shift
    /// constraints, the highlighter's default colour, the flattened pixels and the freeing of the
    /// blur cache.
    /// </summary>
    [Fact]
    public void EachToolLeavesItsMark() => Ui.Run(() =>
    {
        var ed = Open();
        ed.Drag(Tool.Arrow, P(20, 20), P(80, 20));
        // The offset (50, 40) points at 38.7°, which snaps to 45°. The length stays √(50²+40²) ≈
        // 64.03, and both are checked below.
        ShiftDrag(ed, Tool.Line, P(20, 60), P(70, 100));      // 38.7° snaps to 45°
        ed.Drag(Tool.Box, P(100, 100), P(200, 160));
        // The drag covers 40×90, so Shift makes a 90×90 circle anchored at (20,150).
        ShiftDrag(ed, Tool.Ellipse, P(20, 150), P(60, 240));  // a circle on the larger side
        // A pen drag through three points keeps three points, which shows up as "pen3".
        ed.Drag(Tool.Pen, P(220, 20), P(240, 40), P(260, 30));
        ed.Drag(Tool.Highlight, P(220, 100), P(280, 120));
        ed.Drag(Tool.Step, P(100, 250));
        // Steps are numbered in the order they are placed, here 1 and then 2.
        ed.Drag(Tool.Step, P(150, 250));
        ed.Drag(Tool.Blur, P(310, 10), P(390, 90));

        var a = Annots(ed);
        Assert.Equal("arrow line Box Ellipse pen3 Highlight step1 step2 Blur", string.Join(" ", a.Select(x => x switch
        {
            LineAnnot l => l.Arrow ? "arrow" : "line",
            RectAnnot r => r.Kind.ToString(),
            StepAnnot s => "step" + s.Number,
            PenAnnot p => "pen" + p.Points.Count,
            _ => "?",
        })));
        var line = (LineAnnot)a[1];
        Assert.Equal(line.B.X - line.A.X, line.B.Y - line.A.Y, 3);
        Assert.Equal(Math.Sqrt(50 * 50 + 40 * 40), Annot.Dist(line.A, line.B), 3);
        Assert.Equal(new RectangleF(20, 150, 90, 90), ((RectAnnot)a[3]).R);
        Assert.Equal(Color.FromArgb(0xFF, 0xD6, 0x0A), a[5].Color);   // the highlighter starts yellow

        using var flat = ed.Flatten();
        using var plain = Base();
        // The box's stroke is red at x=100, while its inside at x=150 stays white, so a box is not
        // filled.
        Assert.Equal(Red, flat.GetPixel(100, 130).ToArgb());   // the box's left edge
        Assert.Equal(Color.White.ToArgb(), flat.GetPixel(150, 130).ToArgb());
        // Along the row y=50 the stripes between x=310 and 389 have to look different after the
        // blur.
        Assert.NotEqual(Enumerable.Range(310, 80).Select(x => plain.GetPixel(x, 50)), Enumerable.Range(310, 80).Select(x => flat.GetPixel(x, 50)));

        var cache = Ui.Field<Bitmap>(a[8], "_cache");
        a[8].MoveHandle(2, P(380, 80));   // resized: the pixelated cache is rebuilt and the old one freed
        // Flattening draws every mark again, so the blur builds its new cache here and releases
        // the old one. A disposed bitmap then throws on Width.
        ed.Flatten().Dispose();
        Assert.Throws<ArgumentException>(() => cache.Width);
    });

    /// <summary>
    /// Checks text entry with real keys: Enter commits, Shift+Enter starts a new line, Escape
    /// throws away a new box, and a double click with the select tool reopens text for editing.
    /// </summary>
    [Fact]
    public void TextEnterCommitsShiftEnterBreaksEscCancelsDoubleClickEdits() => Ui.Run(() =>
    {
        var ed = Open();
        Key(ed, Keys.T);
        ed.PointerDown(P(40, 40), MouseButtons.Left);
        // Real key events reach the focused text box: a, b, a line break, c, and then Enter to
        // commit.
        Type(Keys.A); Type(Keys.B); Type(Keys.ShiftKey, Keys.Enter); Type(Keys.C); Type(Keys.Enter);
        var text = Assert.IsType<TextAnnot>(Assert.Single(Annots(ed)));
        // Carriage returns are stripped because the text box may store a line break as CRLF.
        Assert.Equal("ab\nc", text.Text.Replace("\r", ""));

        ed.PointerDown(P(40, 200), MouseButtons.Left);
        Type(Keys.X); Type(Keys.Escape);
        // After Escape the earlier text is still the only mark, and no text box is left open.
        Assert.Equal((1, null), (Annots(ed).Count, Ui.Field<TextBox?>(ed, "_textBox")));

        Key(ed, Keys.V);
        // A click count of 2 with the select tool, landing on the text, opens it for editing.
        ed.PointerDown(P(45, 45), MouseButtons.Left, Keys.None, 2);
        Assert.True(text.Hidden);   // the box shows it while it is edited
        Type(Keys.Z); Type(Keys.Enter);
        Assert.Equal(("z", false), (text.Text, text.Hidden));
    });

    /// <summary>
    /// Covers selecting, moving by an edge, resizing by a corner handle, nudging and deleting one
    /// box.
    /// </summary>
    [Fact]
    public void SelectMoveResizeNudgeDelete() => Ui.Run(() =>
    {
        var ed = Open();
        ed.Drag(Tool.Box, P(100, 100), P(200, 160));
        var box = (RectAnnot)Annots(ed)[0];
        Key(ed, Keys.Escape);   // clears the selection
        Key(ed, Keys.V);
        // Grabbed at (100,130) on the left edge and moved by (10,10), the box moves to (110,110)
        // and keeps its 100×60 size.
        ed.Drag(Tool.Select, P(100, 130), P(110, 140));   // grabbed by its edge
        Assert.Equal(new RectangleF(110, 110, 100, 60), box.R);
        // The bottom-right corner is now at (210,170). Dragging it to (250,200) makes the box
        // 140×90.
        ed.Drag(Tool.Select, P(210, 170), P(250, 200));   // by its bottom-right handle
        Assert.Equal(new RectangleF(110, 110, 140, 90), box.R);
        // Left nudges by 1 px and Shift+Down by 10 px, which takes (110,110) to (109,120). Both
        // keys report that they were handled.
        Assert.True(Key(ed, Keys.Left) && Key(ed, Keys.Shift | Keys.Down));
        Assert.Equal(new PointF(109, 120), box.R.Location);
        Key(ed, Keys.Delete);
        Assert.Empty(Annots(ed));
        Assert.False(Key(ed, Keys.Left));   // nothing selected: the arrow keys are not claimed
    });

    /// <summary>
    /// Checks each tool's shortcut key, then that colour and width from the painted swatches, the
    /// colour dialog and the size items reach the selected mark and the next one.
    /// </summary>
    [Fact]
    public void ToolKeysColoursAndWidthsGoToTheSelectionAndNextMark() => Ui.Run(() =>
    {
        var ed = Open();
        foreach (var (k, t) in new[] { (Keys.V, Tool.Select), (Keys.A, Tool.Arrow), (Keys.L, Tool.Line), (Keys.R, Tool.Box),
            (Keys.E, Tool.Ellipse), (Keys.P, Tool.Pen), (Keys.H, Tool.Highlight), (Keys.T, Tool.Text), (Keys.N, Tool.Step),
            (Keys.B, Tool.Blur), (Keys.C, Tool.Crop), (Keys.R, Tool.Box), (Keys.Control | Keys.A, Tool.Box) })
        {
            Key(ed, k);
            Assert.Equal(t, CurTool(ed));
        }

        ed.Drag(Tool.Box, P(100, 100), P(200, 160));
        var box = Annots(ed)[0];
        // Swatch index 4 is the blue one, and the newly drawn box is still selected, so the colour
        // goes to it.
        Click(ed, "_view", Ui.Field<List<(UiItem it, Color c)>>(ed, "_swatches")[4].it);   // Blue
        Assert.Equal(Color.FromArgb(0x0A, 0x84, 0xFF), box.Color);
        // Size index 2 has to give a stroke width of 7.
        Click(ed, "_view", Ui.Field<List<(UiItem it, float w)>>(ed, "_sizeItems")[2].it);   // Thick
        Assert.Equal(7f, box.Width);
        // The custom swatch opens a colour dialog, which is driven through its private text boxes
        // and OK button.
        Modal(ed, () => Click(ed, "_view", Ui.Field<UiItem>(ed, "_customSwatch")), dlg =>
        {
            // Types 18, 52, 86 into the colour dialog's red, green and blue boxes.
            foreach (var (n, digits) in new[] { ("redTextBox", "18"), ("greenTextBox", "52"), ("blueTextBox", "86") })
            {
                var tb = Priv<TextBox>(dlg, n);
                tb.Focus(); tb.SelectAll(); Ui.Pump(30);
                // Keys.D0 plus the digit's value gives the key for that digit.
                foreach (var d in digits) Type(Keys.D0 + (d - '0'));
            }
            Priv<Button>(dlg, "okButton").PerformClick();
        });
        Assert.Equal(Color.FromArgb(18, 52, 86), box.Color);
        ed.Drag(Tool.Box, P(20, 20), P(60, 60));   // the next mark takes both
        Assert.Equal((Color.FromArgb(18, 52, 86), 7f), (Annots(ed)[1].Color, Annots(ed)[1].Width));

        var undo = Ui.Field<List<Snapshot>>(ed, "_undo");
        ed.Drag(Tool.Blur, P(300, 10), P(390, 90));
        int steps = undo.Count;
        // Changing the colour while a blur is selected changes nothing the user can see, so the
        // undo list must not grow.
        ed.TestSetColor(Color.Green);   // a blur has no colour: no undo step
        Assert.Equal(steps, undo.Count);
        ed.Drag(Tool.Highlight, P(20, 200), P(100, 260));
        ed.SetTool(Tool.Arrow);
        ed.TestSelectLast();
        // The highlight at index 3 is selected while the current tool is Arrow. Its new colour is
        // stored for the Highlight tool, and the Arrow tool gets no stored colour.
        ed.TestSetColor(Color.Blue);    // kept for the highlighter, not for the arrow
        var colors = Ui.Field<Dictionary<Tool, Color>>(ed, "_toolColor");
        Assert.Equal((Color.Blue, Color.Blue, false), (Annots(ed)[3].Color, colors[Tool.Highlight], colors.ContainsKey(Tool.Arrow)));
        ed.SetTool(Tool.Text);
        ed.PointerDown(P(200, 200), MouseButtons.Left);
        ed.SetEditingText("Hi");
        ed.CommitText();
        // Heavy at size index 3 is expected to set the selected text to the size for width 12.
        Click(ed, "_view", Ui.Field<List<(UiItem it, float w)>>(ed, "_sizeItems")[3].it);   // Heavy: text grows
        Assert.Equal(TextAnnot.SizeForWidth(12), ((TextAnnot)Annots(ed)[4]).Size);
    });

    /// <summary>
    /// Crops to a dragged area, checks that marks move with the pixels and that tiny or clipped
    /// crops are ignored, then undoes the crop.
    /// </summary>
    [Fact]
    public void CropKeepsTheDraggedAreaAndEscLeavesIt() => Ui.Run(() =>
    {
        var ed = Open();
        ed.Drag(Tool.Box, P(100, 100), P(200, 160));
        Key(ed, Keys.C);
        // Cropping to (50,60)–(250,200) leaves a 200×140 image and shifts marks by (−50,−60), so
        // the box at (100,100) moves to (50,40).
        ed.Drag(Tool.Crop, P(50, 60), P(250, 200));
        Assert.Equal(new Size(200, 140), ed.ImageSize);
        Assert.Equal(new RectangleF(50, 40, 100, 60), ((RectAnnot)Annots(ed)[0]).R);   // still on its pixels
        // After a crop the editor goes back to the tool that was in use before it.
        Assert.Equal(Tool.Box, CurTool(ed));

        ed.Drag(Tool.Crop, P(10, 10), P(13, 40));       // under 4 px wide: a stray click
        // Clipped to the image, x runs only from 0 to 1.4, about 1 px, so this crop is ignored
        // like the one before it.
        ed.Drag(Tool.Crop, P(-30, -30), P(1.4f, 90));   // 1 px once clipped to the image
        Assert.Equal(new Size(200, 140), ed.ImageSize);
        Key(ed, Keys.Escape);
        Assert.Equal(Tool.Box, CurTool(ed));

        // A single undo restores the full 400×300 image and puts the box back at its original
        // position.
        Key(ed, Keys.Control | Keys.Z);
        Assert.Equal(new Size(400, 300), ed.ImageSize);
        Assert.Equal(new RectangleF(100, 100, 100, 60), ((RectAnnot)Annots(ed)[0]).R);
    });

    /// <summary>
    /// Walks undo and redo through Ctrl+Z, Ctrl+Y, Ctrl+Shift+Z and the header buttons, and checks
    /// that a new edit drops the redo chain.
    /// </summary>
    [Fact]
    public void UndoRedoByKeysAndButtons() => Ui.Run(() =>
    {
        var ed = Open();
        ed.Drag(Tool.Pen, P(20, 20), P(60, 60), P(90, 20));
        var pts = ((PenAnnot)Annots(ed)[0]).Points.ToList();
        // The new stroke is still selected, so Right moves its points.
        Key(ed, Keys.Right);   // nudges the stroke
        Key(ed, Keys.Control | Keys.Z);
        // After undoing the nudge the points match the copy taken before it, which shows that
        // snapshots store their own points.
        Assert.Equal(pts, ((PenAnnot)Annots(ed)[0]).Points);   // the snapshot kept its own points
        Key(ed, Keys.Control | Keys.Z);
        Assert.Empty(Annots(ed));
        Key(ed, Keys.Control | Keys.Y);
        Assert.Single(Annots(ed));
        Key(ed, Keys.Control | Keys.Z);
        // Ctrl+Shift+Z works as redo, the same as Ctrl+Y.
        Key(ed, Keys.Control | Keys.Shift | Keys.Z);
        Assert.Single(Annots(ed));

        Click(ed, "_header", Ui.Field<UiItem>(ed, "_undoItem"));
        Assert.Empty(Annots(ed));
        Click(ed, "_header", Ui.Field<UiItem>(ed, "_redoItem"));
        Assert.Single(Annots(ed));
        Key(ed, Keys.Control | Keys.Z);
        // Ctrl+Y after the new box does nothing, so the one remaining mark is the box and not the
        // stroke.
        ed.Drag(Tool.Box, P(100, 100), P(200, 160));   // a new edit ends the redo chain
        Key(ed, Keys.Control | Keys.Y);
        Assert.IsType<RectAnnot>(Assert.Single(Annots(ed)));
    });

    /// <summary>
    /// Checks zoom levels from the buttons and shortcut keys, then zooming and panning with the
    /// wheel, the middle button and Space-drag, using real pointer input.
    /// </summary>
    [Fact]
    public void ZoomAndPan() => Ui.Run(() =>
    {
        // A 2400×1600 image cannot fit the window at 100%, so the fit zoom is below 1.
        var ed = Open(new Bitmap(2400, 1600));
        float Zoom() => Ui.Field<float>(ed, "_zoom");
        PointF Origin() => Ui.Field<PointF>(ed, "_origin");
        float fit = Zoom();
        Assert.InRange(fit, 0.3f, 0.9f);
        var items = Ui.Field<List<UiItem>>(ed, "_zoomItems");   // −, 100%, +, fit
        // Starting from fit, + gives fit×1.25, − goes back to fit, 100% gives 1, and fit gives fit
        // again.
        foreach (var (i, z) in new[] { (2, fit * 1.25f), (0, fit), (1, 1f), (3, fit) })
        {
            Click(ed, "_view", items[i]);
            Assert.Equal(z, Zoom(), 4);
        }
        // Starting at 1, Ctrl+= gives 1.25 and Ctrl+− goes back to 1, so the keys step by the same
        // 1.25 factor as the buttons.
        foreach (var (k, z) in new[] { (Keys.D1, 1f), (Keys.Oemplus, 1.25f), (Keys.OemMinus, 1f), (Keys.D0, fit) })
        {
            Key(ed, Keys.Control | k);
            Assert.Equal(z, Zoom(), 4);
        }

        var view = Ui.Field<Control>(ed, "_view");
        var mid = view.PointToScreen(new Point(view.Width / 2, view.Height / 2));
        Xdo($"mousemove {mid.X} {mid.Y}");
        // In xdotool, button 4 is wheel up. With Ctrl held it zooms by 1.15 per notch.
        Holding(Keys.ControlKey, () => Xdo("click 4"));
        Assert.True(Ui.Until(() => Math.Abs(Zoom() - fit * 1.15f) < 1e-4));
        Key(ed, Keys.Control | Keys.D1);
        var o = Origin();
        Xdo("click 5");   // a notch scrolls 70 px
        Assert.True(Ui.Until(() => Origin() == new PointF(o.X, o.Y - 70)));
        // With Shift held the wheel scrolls sideways, and wheel up moves the origin 70 px along x.
        Holding(Keys.ShiftKey, () => Xdo("click 4"));
        Assert.True(Ui.Until(() => Origin() == new PointF(o.X + 70, o.Y - 70)));
        // The middle-button drag moves the pointer by (−40,−30), and the origin moves with it,
        // from (+70,−70) to (+30,−100) relative to o.
        Xdo($"mousedown 2 mousemove {mid.X - 40} {mid.Y - 30} mouseup 2");
        Assert.True(Ui.Until(() => Origin() == new PointF(o.X + 30, o.Y - 100)));
        Key(ed, Keys.Space);
        // The pointer goes from (mid−40, mid−30) to (mid−20, mid−50), a move of (+20,−20), which
        // takes the origin to (+50,−120).
        Xdo($"mousedown 1 mousemove {mid.X - 20} {mid.Y - 50} mouseup 1");
        Assert.True(Ui.Until(() => Origin() == new PointF(o.X + 50, o.Y - 120)));
        Assert.Empty(Annots(ed));   // and drew nothing
    });

    /// <summary>
    /// Ctrl+S saves a PNG to the captures folder, and clicking the toast shows that file. Closing
    /// saves over that capture, while a file saved somewhere else with Save As is left unchanged.
    /// </summary>
    [Fact]
    public void SaveWritesImagesAndTheToastShowsTheFile() => Ui.Run(() =>
    {
        // The captures folder is deleted afterwards only when this test created it.
        bool hadFolder = Directory.Exists(EditorForm.CapturesFolder);
        var explorer = new Ui.FakeExplorer();
        try
        {
            var ed = Open();
            // Saving on close is turned on here so the closes below can be checked.
            ed.AutoSaveOnClose = true;
            ed.Drag(Tool.Box, P(100, 100), P(200, 160));
            Key(ed, Keys.Control | Keys.S);
            // There has to be exactly one PNG, and its pixel at the box's left edge has to be red.
            string png = Assert.Single(Directory.GetFiles(EditorForm.CapturesFolder, "*.png"));
            using (var saved = new Bitmap(png)) Assert.Equal(Red, saved.GetPixel(100, 130).ToArgb());

            Assert.True(Ui.Until(() => Ui.Field<RectangleF>(ed, "_toastRect").Width > 0));
            Ui.Pump(300);   // slid in
            var at = Ui.Field<Control>(ed, "_view").PointToScreen(Center(Ui.Field<RectangleF>(ed, "_toastRect")));
            // The click goes to the centre of the toast, turned into screen coordinates through
            // the view.
            Xdo($"mousemove {at.X} {at.Y} click 1");
            Assert.Equal($"/select,{png}", explorer.Shown());

            ed.Drag(Tool.Box, P(20, 20), P(60, 60));
            ed.Close();   // saves over the capture it saved
            Assert.Equal(png, Assert.Single(Directory.GetFiles(EditorForm.CapturesFolder, "*.png")));
            // The saved file now contains the second box, whose left edge runs through (20,40).
            using (var saved = new Bitmap(png)) Assert.Equal(Red, saved.GetPixel(20, 40).ToArgb());
            File.Delete(png);

            var ed2 = Open();
            ed2.AutoSaveOnClose = true;
            string jpg = explorer.Folder + "/shot.jpg";
            Modal(ed2, () => Key(ed2, Keys.Control | Keys.Shift | Keys.S), dlg =>
            {
                // File type index 1 is expected to write a JPEG, which the format check below
                // confirms.
                Priv<ComboBox>(dlg, "fileTypeComboBox").SelectedIndex = 1;
                Priv<ComboBox>(dlg, "fileNameComboBox").Text = jpg;
                Priv<Button>(dlg, "openSaveButton").PerformClick();
            });
            using (var saved = new Bitmap(jpg)) Assert.Equal((ImageFormat.Jpeg.Guid, 400), (saved.RawFormat.Guid, saved.Width));
            ed2.Drag(Tool.Box, P(20, 20), P(60, 60));
            long len = new FileInfo(jpg).Length;
            // Closing must not touch the JPEG. The unsaved work goes to a new PNG, which is the
            // only one left after the earlier one was deleted.
            ed2.Close();   // leaves a file saved elsewhere alone: the work goes to a new capture
            Assert.Equal(len, new FileInfo(jpg).Length);
            Assert.Single(Directory.GetFiles(EditorForm.CapturesFolder, "*.png"));
        }
        finally
        {
            explorer.Dispose();
            // Undoes the side effects on the real file system, even when an assertion failed.
            if (!hadFolder && Directory.Exists(EditorForm.CapturesFolder)) Directory.Delete(EditorForm.CapturesFolder, true);
        }
    });

    /// <summary>
    /// Ctrl+C puts the flattened image on the clipboard as a PNG stream and shows a toast.
    /// Ctrl+Shift+C copies and also closes the editor.
    /// </summary>
    [Fact]
    public void CopyPutsTheFlattenedImageOnTheClipboard() => Ui.Run(() =>
    {
        var ed = Open();
        ed.Drag(Tool.Box, P(100, 100), P(200, 160));
        Key(ed, Keys.Control | Keys.C);
        // Mono can't read a clipboard bitmap back, but it keeps the PNG stream.
        var stream = (MemoryStream)Clipboard.GetDataObject()!.GetData("PNG")!;
        using (var png = new Bitmap(new MemoryStream(stream.ToArray())))
        using (var flat = ed.Flatten())
            foreach (var (x, y) in new[] { (100, 130), (150, 130), (350, 50), (399, 299) }) Assert.Equal(flat.GetPixel(x, y), png.GetPixel(x, y));
        Assert.StartsWith("text=Copied to clipboard", ed.TestToastState);
        Key(ed, Keys.Control | Keys.Shift | Keys.C);
        Assert.True(ed.IsDisposed);
        // Clearing the clipboard keeps this image from affecting later tests.
        Clipboard.Clear();
    });

    /// <summary>
    /// Dragging the header's drag button writes a PNG of the flattened image into a SnapMark temp
    /// folder and starts a drag operation.
    /// </summary>
    [Fact]
    public void DragButtonDragsAPngFile() => Ui.Run(() =>
    {
        var ed = Open();
        ed.Drag(Tool.Box, P(100, 100), P(200, 160));
        string dir = Path.Combine(Path.GetTempPath(), "SnapMark");
        // Files that were already in the folder are noted so the new file can be picked out
        // afterwards.
        var before = Directory.Exists(dir) ? Directory.GetFiles(dir) : [];
        var header = Ui.Field<Control>(ed, "_header");
        bool dragging = false;
        // QueryContinueDrag firing shows that a real drag loop was running.
        header.QueryContinueDrag += (_, _) => dragging = true;
        var at = header.PointToScreen(Center(Ui.Field<UiItem>(ed, "_dragItem").Bounds));
        // The drag loop holds the UI thread, so xdotool releases the button meanwhile.
        using var x = Process.Start(new ProcessStartInfo("xdotool",
            $"mousemove {at.X} {at.Y} mousedown 1 sleep 0.4 mousemove {at.X + 80} {at.Y + 200} sleep 0.4 mouseup 1") { UseShellExecute = false })!;
        // The wait ends only after xdotool has finished and a new file has appeared.
        Assert.True(Ui.Until(() => x.HasExited && Directory.Exists(dir) && Directory.GetFiles(dir).Length > before.Length));
        string file = Directory.GetFiles(dir).Except(before).Single();
        try
        {
            Assert.True(dragging);
            using var png = new Bitmap(file);
            // The file has the full 400 px width and the box's red edge at (100,130).
            Assert.Equal((400, Red), (png.Width, png.GetPixel(100, 130).ToArgb()));
        }
        finally { File.Delete(file); }
    });

    [Fact]
    public void NewButtonAndCtrlNStartACapture() => Ui.Run(() =>
    {
        // A tray is set up so that a new capture can start from the editor.
        Program.Tray = Ui.Tray(out _, out _);
        try
        {
            var ed = Open();
            Click(ed, "_header", Ui.Field<UiItem>(ed, "_newItem"));
            Assert.True(Ui.Until(() => CaptureSession.IsActive));
            // Escape goes to the capture overlay, closes it and ends the session.
            Type(Keys.Escape);
            Assert.True(Ui.Until(() => !CaptureSession.IsActive));
            Key(ed, Keys.Control | Keys.N);
            Assert.True(Ui.Until(() => CaptureSession.IsActive));
            Type(Keys.Escape);
            Assert.True(Ui.Until(() => !CaptureSession.IsActive));
        }
        finally
        {
            // Any capture session still open is cancelled through its private static field, so a
            // failed test does not leave it open.
            Program.Tray = null;
            (typeof(CaptureSession).GetField("_active", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null) as CaptureSession)?.Cancel();
        }
    });

    /// <summary>
    /// Checks hit testing and handle resizing on the mark classes directly, with no editor.
    /// </summary>
    [Fact]
    public void AnnotationsHitAndResizeOnTheirShapes()
    {
        static bool[] Hits(Annot a, float tol, params PointF[] ps) => ps.Select(p => a.Hit(p, tol)).ToArray();
        var line = new LineAnnot { A = P(0, 0), B = P(100, 0), Width = 4 };
        // A plain line of width 4 reaches 2 px from its axis, so y=5 is a miss with zero
        // tolerance.
        Assert.False(line.Hit(P(50, 5), 0));
        line.Arrow = true;   // the head widens it by another Width
        Assert.True(line.Hit(P(50, 5), 0));

        var rect = new RectAnnot { R = new RectangleF(0, 0, 100, 100), Width = 4, Kind = RectKind.Box };
        // The box's stroke is hit at (1,50), while the inside (50,50) and the outside (110,50) are
        // not.
        Assert.Equal(new[] { true, false, false }, Hits(rect, 2, P(1, 50), P(50, 50), P(110, 50)));   // a box is hit on its stroke only
        rect.Kind = RectKind.Highlight;
        Assert.True(rect.Hit(P(50, 50), 2));
        rect.Kind = RectKind.Ellipse;
        // On the ellipse, (50,1) lies on the stroke. The corner (4,4) is outside the curve and the
        // centre is inside it, so neither counts as a hit.
        Assert.Equal(new[] { true, false, false }, Hits(rect, 2, P(50, 1), P(4, 4), P(50, 50)));
        var tiny = new RectAnnot { R = new RectangleF(0, 0, 6, 6), Width = 4, Kind = RectKind.Box };
        Assert.True(tiny.Hit(P(3, 3), 2));   // the stroke band covers all of it

        var pen = new PenAnnot { Width = 4 };
        // A pen stroke with no points is never hit and has empty bounds.
        Assert.False(pen.Hit(P(0, 0), 2));
        Assert.Equal(RectangleF.Empty, pen.Bounds);
        pen.Points.Add(P(10, 10));
        Assert.True(pen.Hit(P(15, 10), 2));   // a dot is hit within a whole Width
        pen.Points.Add(P(10, 50));
        // The segment runs along x=10. Half the width (2) plus the tolerance (2) reaches 4, so
        // (13,30) at 3 px is a hit and (15,30) at 5 px is not.
        Assert.Equal(new[] { false, true }, Hits(pen, 2, P(15, 30), P(13, 30)));

        var text = new TextAnnot { Pos = P(10, 10), Text = "", Size = 20 };
        // Empty text still has a Size×Size box, so it can be clicked.
        Assert.Equal(new RectangleF(10, 10, 20, 20), text.Bounds);
        text.Text = "Hello";
        Assert.Equal(new[] { true, false }, Hits(text, 0, P(30, 20), P(10, 80)));
        Assert.Equal(new[] { true, false }, Hits(new StepAnnot { C = P(50, 50), Width = 2 }, 2, P(66, 50), P(68, 50)));   // radius 15

        var r = new RectAnnot { R = new RectangleF(10, 10, 40, 40) };
        r.MoveHandle(0, P(90, 0));   // dragged across the opposite corner, which stays
        // Handle 0 is the top-left corner. Dragged past the opposite corner (50,50) to (90,0), it
        // flips the box to LTRB(50,0,90,50).
        Assert.Equal(RectangleF.FromLTRB(50, 0, 90, 50), r.R);
    }

    /// <summary>
    /// Marks that are too small are thrown away and leave no undo step. Step numbers keep counting
    /// up from the highest one rather than filling gaps.
    /// </summary>
    [Fact]
    public void TooSmallMarksAreDroppedAndStepsCountOn() => Ui.Run(() =>
    {
        var ed = Open();
        // The line is √(2.8²+2.8²) ≈ 3.96 long, under 4 px, so it is dropped.
        ed.Drag(Tool.Line, P(10, 10), P(12.8f, 12.8f));
        // The box is only 2 px wide and the blur below only 2 px tall, so both are dropped.
        ed.Drag(Tool.Box, P(50, 50), P(52, 90));
        ed.Drag(Tool.Blur, P(50, 50), P(90, 52));
        Assert.Empty(Annots(ed));
        Assert.Empty(Ui.Field<List<Snapshot>>(ed, "_undo"));
        ed.Drag(Tool.Pen, P(200, 200));   // a click with the pen leaves a dot
        Assert.Single(Annots(ed));

        foreach (var x in new[] { 40, 80, 120 }) ed.Drag(Tool.Step, P(x, 250));
        ed.Drag(Tool.Select, P(80, 250));
        Key(ed, Keys.Delete);
        ed.Drag(Tool.Step, P(160, 250));
        // After step 2 is deleted the next step is 4, the highest number plus one, not the count
        // of steps (2) plus one.
        Assert.Equal(new[] { 1, 3, 4 }, Annots(ed).OfType<StepAnnot>().Select(s => s.Number));
    });

    /// <summary>
    /// Checks committing text: blank text adds nothing, trailing spaces are trimmed, an unchanged
    /// edit adds no undo step, cancel restores the old text, and emptied text is removed.
    /// </summary>
    [Fact]
    public void TextCommitRules() => Ui.Run(() =>
    {
        var ed = Open();
        var undo = Ui.Field<List<Snapshot>>(ed, "_undo");
        ed.SetTool(Tool.Text);
        ed.PointerDown(P(40, 40), MouseButtons.Left);
        ed.SetEditingText("  ");
        ed.CommitText();   // blank: nothing
        Assert.Empty(Annots(ed));
        ed.PointerDown(P(40, 40), MouseButtons.Left);
        ed.SetEditingText("Hi  ");
        // Clicking elsewhere while a box is open commits the text and trims "Hi  " to "Hi".
        ed.PointerDown(P(200, 200), MouseButtons.Left);   // commits, and opens no second box
        Assert.Null(Ui.Field<TextBox?>(ed, "_textBox"));
        var t = Assert.IsType<TextAnnot>(Assert.Single(Annots(ed)));
        Assert.Equal("Hi", t.Text);

        int steps = undo.Count;
        ed.PointerDown(P(45, 45), MouseButtons.Left);   // the Text tool edits the text it lands on
        ed.CommitText();
        Assert.Equal(steps, undo.Count);                // unchanged: no undo step
        ed.BeginTextEdit(t, t.Pos);
        ed.SetEditingText("changed");
        // Cancelling restores the old text and shows the mark again, since editing hides it.
        ed.CommitText(cancel: true);
        Assert.Equal(("Hi", false), (t.Text, t.Hidden));
        ed.BeginTextEdit(t, t.Pos);
        ed.SetEditingText("");
        // Committing empty text during an edit removes the mark.
        ed.CommitText();   // emptied: removed
        Assert.Empty(Annots(ed));
    });

    /// <summary>
    /// Points are image pixels, as given to the editor's pointer methods.
    /// </summary>
    static PointF P(float x, float y) => new(x, y);

    /// <summary>
    /// Rounds the centre of a painted item so it can be turned into screen coordinates.
    /// </summary>
    static Point Center(RectangleF r) => Point.Round(new PointF(r.X + r.Width / 2, r.Y + r.Height / 2));

    static Bitmap Base()   // 400 × 300 white, striped on the right for blur to change
    {
        var bmp = new Bitmap(400, 300);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // Stripes 3 px wide every 6 px from x=300 give the blur contrast to smooth, while the rest
        // of the image stays white.
        for (int x = 300; x < 400; x += 6) g.FillRectangle(Brushes.Black, x, 0, 3, 300);
        return bmp;
    }

    static EditorForm Open(Bitmap? image = null)
    {
        // Saving on close is off by default so tests do not write captures unless they turn it on.
        var ed = new EditorForm(image ?? Base()) { AutoSaveOnClose = false };
        ed.Show();
        Ui.Until(() => ed.Visible && ed.IsHandleCreated);
        // The editor is brought to the foreground so real key and pointer events reach it.
        Native.SetForegroundWindow(ed.Handle);
        Ui.Pump(200);
        return ed;
    }

    static List<Annot> Annots(EditorForm ed) => Ui.Field<List<Annot>>(ed, "_annots");

    static Tool CurTool(EditorForm ed) => Ui.Field<Tool>(ed, "_tool");

    static void ShiftDrag(EditorForm ed, Tool tool, PointF from, PointF to)
    {
        ed.SetTool(tool);
        ed.PointerDown(from, MouseButtons.Left);
        ed.PointerMove(to, Keys.Shift);
        ed.PointerUp(to, Keys.Shift);
    }

    static T Priv<T>(object o, string name)
    {
        // The loop walks up the base types because GetField on a derived type does not return
        // private fields declared in its base classes.
        for (var t = o.GetType(); ; t = t.BaseType!)
            if (t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) is { } f) return (T)f.GetValue(o)!;
    }

    /// <summary>A key as the message loop hands it over: through ProcessCmdKey, which Mono's DoEvents skips.</summary>
    static bool Key(EditorForm ed, Keys keyData)
    {
        // 0x100 is WM_KEYDOWN, and wParam carries the key code without modifiers. Modifiers are
        // passed separately in keyData.
        var args = new object[] { Message.Create(ed.Handle, 0x100, (IntPtr)(keyData & Keys.KeyCode), IntPtr.Zero), keyData };
        // The return value says whether the editor handled the key, which tests check for the
        // arrow keys.
        bool handled = (bool)typeof(EditorForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(ed, args)!;
        Ui.Pump(50);
        return handled;
    }

    /// <summary>Real key presses, to whatever has the focus.</summary>
    static void Type(params Keys[] chord)
    {
        // Keys are pressed in order and released in reverse order, and flag 2 marks a key-up
        // event.
        foreach (var k in chord) Native.keybd_event((byte)k, 0, 0, IntPtr.Zero);
        foreach (var k in Enumerable.Reverse(chord)) Native.keybd_event((byte)k, 0, 2, IntPtr.Zero);
        Ui.Pump(100);
    }

    /// <summary>Runs act while a real modifier key is held (pumped, as Mono reads it from the key events).</summary>
    static void Holding(Keys modifier, Action act)
    {
        Native.keybd_event((byte)modifier, 0, 0, IntPtr.Zero);
        Ui.Pump(100);
        act();
        Ui.Pump(100);
        Native.keybd_event((byte)modifier, 0, 2, IntPtr.Zero);
        Ui.Pump(50);
    }

    /// <summary>A real click on one of the editor's painted buttons.</summary>
    static void Click(EditorForm ed, string surface, UiItem item)
    {
        Ui.Pump(50);   // painted: buttons are enabled at paint time
        var at = Ui.Field<Control>(ed, surface).PointToScreen(Center(item.Bounds));
        Xdo($"mousemove {at.X} {at.Y} click 1");
        Ui.Pump(150);
    }

    /// <summary>Runs open, which shows a common dialog, and drive on the dialog once it is up.</summary>
    static void Modal(EditorForm ed, Action open, Action<CommonDialog> drive)
    {
        // A forms timer ticks from the message loop that the modal dialog runs, so drive runs
        // while open() is still blocked inside the dialog.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Ticks continue until a modal form is open, and the timer stops before drive so drive
            // runs only once.
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal) is not { } box) return;
            timer.Stop();
            Native.SetForegroundWindow(box.Handle);
            Ui.Pump(50);
            // The dialog form's private owner field holds the CommonDialog that opened it.
            var dlg = Ui.Field<CommonDialog>(box, "owner");
            if (dlg is FileDialog file) Ui.StopThumbnails(file);
            drive(dlg);
        };
        timer.Start();
        open();
        // The editor gets the focus back once the dialog has closed.
        Native.SetForegroundWindow(ed.Handle);
    }

    static void Xdo(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })!;
        // Waiting for xdotool to exit means the input has been sent before the test continues.
        p.WaitForExit();
    }
}
