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

    /// <summary>The open window of type T, if any.</summary>
    public static T? Open<T>() where T : Form => Application.OpenForms.OfType<T>().LastOrDefault();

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
