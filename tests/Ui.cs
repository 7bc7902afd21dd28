using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace SnapMark.Tests;

/// <summary>Runs test bodies on one UI thread, as the program runs all its windows on one, and
/// pumps its messages while a test waits.</summary>
internal static class Ui
{
    static readonly BlockingCollection<Action> Work = new();
    static readonly List<TrayContext> Trays = new();

    static Ui()
    {
        var t = new Thread(() => { foreach (var a in Work.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "UI" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>Runs body on the UI thread; open windows are closed after it, whatever happens.</summary>
    public static void Run(Action body)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            finally
            {
                foreach (var t in Trays) t.ExitThread();
                Trays.Clear();
                AppSettings.PathOverride = null;
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                Pump(50);
                done.Set();
            }
        });
        done.Wait();
        error?.Throw();
    }

    /// <summary>Pumps messages until cond holds; false when it still doesn't after ms.</summary>
    public static bool Until(Func<bool> cond, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (!cond())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    public static void Pump(int ms) => Until(() => false, ms);

    /// <summary>A running tray over a settings file of its own (written first when given),
    /// with the two events a second launch would set; it exits after the test.</summary>
    public static TrayContext Tray(out EventWaitHandle capture, out EventWaitHandle exit, string? settingsJson = null)
    {
        AppSettings.PathOverride = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        if (settingsJson != null) File.WriteAllText(AppSettings.PathOverride, settingsJson);
        capture = new EventWaitHandle(false, EventResetMode.AutoReset);
        exit = new EventWaitHandle(false, EventResetMode.AutoReset);
        var tray = new TrayContext(capture, exit);
        Trays.Add(tray);
        return tray;
    }

    /// <summary>A private field's value, for what only the screen shows.</summary>
    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>Clicks the tray menu item whose text starts with text, as a user does.</summary>
    public static ToolStripMenuItem Click(TrayContext tray, string text)
    {
        var menu = Field<NotifyIcon>(tray, "_icon").ContextMenuStrip!;
        var item = menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text));
        item.PerformClick();
        return item;
    }

    /// <summary>An explorer.exe first on PATH that writes down what it is asked to show; PATH comes
    /// back on Dispose.</summary>
    public sealed class FakeExplorer : IDisposable
    {
        readonly string? _path = Environment.GetEnvironmentVariable("PATH");
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string Args => Path.Combine(Folder, "args");

        public FakeExplorer()
        {
            Directory.CreateDirectory(Folder);
            string exe = Path.Combine(Folder, "explorer.exe");
            // One argument a line, so a path split into several shows.
            File.WriteAllText(exe, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{Args}'\n");
            Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
            Environment.SetEnvironmentVariable("PATH", Folder + ":" + _path);
        }

        /// <summary>The arguments of the call, a line each, once it has come; null when none came.</summary>
        public string? Shown(int ms = 5000) => Until(() => File.Exists(Args) && new FileInfo(Args).Length > 0, ms) ? File.ReadAllText(Args).TrimEnd('\n') : null;

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>The open window of type T, if any.</summary>
    public static T? Open<T>() where T : Form => Application.OpenForms.OfType<T>().LastOrDefault();

    /// <summary>Stops the thread on which Mono's file dialog draws thumbnails, before a click closes
    /// the dialog: that thread waits on the UI thread while it holds the lock that closing takes, so
    /// a click at that moment hangs both.</summary>
    public static void StopThumbnails(FileDialog dialog)
    {
        var view = typeof(FileDialog).GetField("mwfFileView", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog)!;
        var stop = Task.Run(() => view.GetType().GetMethod("StopThumbnailCreation", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, null));
        Until(() => stop.IsCompleted);
        Pump(200);   // a thumbnail already past the thread's stop check is still drawn
    }

    /// <summary>Closes the next message box that body opens, and returns its text.</summary>
    public static string ModalText(Action body)
    {
        string text = "";
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (box == null) return;
            // Mono's message box paints its text itself rather than through a label.
            text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string ?? box.Text;
            timer.Stop();
            box.Close();
        };
        timer.Start();
        body();
        timer.Dispose();
        return text;
    }
}
