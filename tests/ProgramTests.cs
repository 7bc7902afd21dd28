using System.Diagnostics;
using System.Drawing.Imaging;

namespace SnapMark.Tests;

/// <summary>The self-test and the demo, started as a user starts them: SnapMark.exe in a process of its own.</summary>
public sealed class ProgramTests
{
    [Fact]
    public void SelfTestPassesAllButTheCheckThisHostCannotDo() => Start("--selftest", dir =>
    {
        var lines = File.ReadAllLines(Path.Combine(dir, "result.txt"));
        Assert.DoesNotContain(lines, l => l.StartsWith("EXCEPTION"));
        Assert.Contains(lines, l => l.StartsWith("PASS "));
        // Without a compositor no window can be kept out of a screen grab (MONO.md).
        Assert.Equal(new[] { "FAIL window marked exclude-from-capture is not in the recording" },
            lines.Where(l => l.StartsWith("FAIL")));
        var shots = Directory.GetFiles(dir, "*.png");
        Assert.NotEmpty(shots);
        foreach (var shot in shots) using (Image.FromFile(shot)) { }
    });

    [Fact]
    public void DemoWritesBothGifsAndALogWithoutFailures() => Start("--demo", dir =>
    {
        Assert.DoesNotContain("FAILED", File.ReadAllText(Path.Combine(dir, "demo-log.txt")));
        foreach (var gif in new[] { "snapmark-capture.gif", "snapmark-markup.gif" })
            using (var img = Image.FromFile(Path.Combine(dir, gif)))
                Assert.True(img.GetFrameCount(FrameDimension.Time) > 1, gif);
    });

    // Runs `mono SnapMark.exe mode DIR` with this run's DISPLAY and HOME, then checks DIR.
    static void Start(string mode, Action<string> check)
    {
        string dir = Path.Combine(Path.GetTempPath(), "snapmark-" + Guid.NewGuid().ToString("N"));
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SnapMark.exe");
        try
        {
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {mode} \"{dir}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(info)!;
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            bool exited = p.WaitForExit(300_000);
            if (!exited) p.Kill();
            Assert.True(exited && p.ExitCode == 0, $"{mode}: exited {exited}\n{output.Result}\n{errors.Result}");
            check(dir);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}

