using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace SnapMark;

/// <summary>
/// Per-user install and uninstall: the program folder, the Start menu shortcut, the uninstall
/// entry and the start-at-sign-in value. With SNAPMARK_TEST_ROOT set, everything goes under that
/// folder and under registry names of its own, so the self-test never touches a real install.
/// </summary>
internal static class Installer
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>This program's version, "1.0.0".</summary>
    // From the assembly version: the informational one may carry a commit suffix.
    public static string Version => Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);

    // Read on every use: the self-test sets the variable while the program runs.
    static string? TestRoot => Environment.GetEnvironmentVariable("SNAPMARK_TEST_ROOT") is { Length: > 0 } r ? r : null;

    /// <summary>Where the program is installed: %LOCALAPPDATA%\Programs\SnapMark.</summary>
    public static string InstallDir => Path.Combine(
        TestRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SnapMark");

    /// <summary>The installed program.</summary>
    public static string InstalledExe => Path.Combine(InstallDir, "SnapMark.exe");

    // Spelled out from ApplicationData: Mono's SpecialFolder.Programs is empty.
    static string StartMenuDir => TestRoot is { } root ? Path.Combine(root, "StartMenu")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");

    static string ShortcutPath => Path.Combine(StartMenuDir, "SnapMark.lnk");

    /// <summary>Name of the Run value, and of the uninstall key.</summary>
    public static string RunValueName => TestRoot is null ? "SnapMark" : "SnapMark-SelfTest";

    /// <summary>The installed version, or null when there is no installed copy.</summary>
    public static string? InstalledVersion
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey + RunValueName);
            // An entry whose program was deleted by hand counts as not installed.
            return key is not null && File.Exists(InstalledExe) ? key.GetValue("DisplayVersion") as string : null;
        }
    }

    /// <summary>Whether the program is registered to start at sign-in.</summary>
    public static bool StartAtLoginEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValueName) is not null;
        }
    }

    /// <summary>
    /// Copies the program's folder into InstallDir and registers the shortcut, the uninstall entry
    /// and (or not) the start at sign-in. Runs off the UI thread; errors propagate.
    /// </summary>
    public static void Install(bool startAtLogin)
    {
        AskRunningCopyToQuit();
        string from = Path.GetDirectoryName(typeof(Installer).Assembly.Location)!;
        string to = InstallDir;
        Directory.CreateDirectory(to);
        // Only the files beside the exe: a self-test root may lie inside this folder.
        if (!string.Equals(from, Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
        {
            foreach (string file in Directory.GetFiles(from))
            {
                string target = Path.Combine(to, Path.GetFileName(file));
                Retry(() => File.Copy(file, target, true));
            }
        }

        Directory.CreateDirectory(StartMenuDir);
        WriteShortcut(ShortcutPath, InstalledExe);

        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey + RunValueName))
        {
            key.SetValue("DisplayName", "SnapMark");
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "SnapMark");
            key.SetValue("DisplayIcon", InstalledExe);
            key.SetValue("InstallLocation", to);
            key.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            if (startAtLogin) run.SetValue(RunValueName, "\"" + InstalledExe + "\"");
            else run.DeleteValue(RunValueName, false);
        }
    }

    /// <summary>Starts the installed copy; not under the self-test, where it would outlive the test.</summary>
    public static void LaunchInstalled()
    {
        if (TestRoot is null) Process.Start(InstalledExe)?.Dispose();
    }

    /// <summary>Removes the start at sign-in, the uninstall entry, the shortcut and InstallDir. Captures and settings stay.</summary>
    public static void Uninstall()
    {
        AskRunningCopyToQuit();
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            run?.DeleteValue(RunValueName, false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + RunValueName, false);
        File.Delete(ShortcutPath);
        if (Directory.Exists(InstallDir)) Retry(() => Directory.Delete(InstallDir, true));
    }

    // The tray listens on this event and exits. Not under the self-test: the copy running there
    // is the user's real one.
    static void AskRunningCopyToQuit()
    {
        if (TestRoot is null && EventWaitHandle.TryOpenExisting("SnapMark.Exit", out var exit))
            using (exit) exit.Set();
    }

    // A copy that was just asked to quit may hold its files a moment longer.
    static void Retry(Action action)
    {
        for (int i = 0; ; i++)
        {
            try { action(); return; }
            catch (Exception e) when (i < 20 && e is IOException or UnauthorizedAccessException) { Thread.Sleep(250); }
        }
    }

    /// <summary>
    /// Writes a Shell Link [MS-SHLLINK] to target: the header and a LinkInfo holding the local
    /// path, in ANSI and in Unicode. No COM is needed for that.
    /// </summary>
    static void WriteShortcut(string lnk, string target)
    {
        byte[] ansi = Encoding.Default.GetBytes(target);
        byte[] wide = Encoding.Unicode.GetBytes(target);
        const int headerSize = 0x24, volumeIdSize = 0x11;
        int basePath = headerSize + volumeIdSize;
        int suffix = basePath + ansi.Length + 1;
        int basePathW = suffix + 1;
        int suffixW = basePathW + wide.Length + 2;
        int linkInfoSize = suffixW + 2;

        using var w = new BinaryWriter(File.Create(lnk));
        // ShellLinkHeader (76 bytes).
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x02);              // LinkFlags: HasLinkInfo
        w.Write(0);                 // FileAttributes
        w.Write(new byte[24]);      // creation, access, write times
        w.Write(0);                 // FileSize
        w.Write(0);                 // IconIndex
        w.Write(1);                 // ShowCommand: SW_SHOWNORMAL
        w.Write(new byte[12]);      // HotKey and reserved

        // LinkInfo: header, VolumeID, then the paths with empty common suffixes.
        w.Write(linkInfoSize);
        w.Write(headerSize);
        w.Write(1);                 // VolumeIDAndLocalBasePath
        w.Write(headerSize);        // VolumeIDOffset
        w.Write(basePath);
        w.Write(0);                 // CommonNetworkRelativeLinkOffset
        w.Write(suffix);
        w.Write(basePathW);
        w.Write(suffixW);
        w.Write(volumeIdSize);
        w.Write(3);                 // DriveType: DRIVE_FIXED
        w.Write(0);                 // DriveSerialNumber
        w.Write(0x10);              // VolumeLabelOffset
        w.Write((byte)0);           // empty label
        w.Write(ansi); w.Write((byte)0);
        w.Write((byte)0);
        w.Write(wide); w.Write((short)0);
        w.Write((short)0);

        w.Write(0);                 // TerminalBlock
    }
}
