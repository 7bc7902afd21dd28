/*
 * These tests drive the installer window through a first install, a reinstall, an update from an
 * older version, uninstall and the run-without-installing choice, each inside UnderTestRoot.
 * UnderTestRoot points the SNAPMARK_TEST_ROOT variable at a new temp folder, then clears it and
 * removes the uninstall key, the SnapMark-SelfTest Run value and the folder, even when a test
 * throws. Show builds and shows a window for one mode, and Finish runs its primary action to
 * completion. The assertions read files, HKCU registry values and private window state reached by
 * reflection.
 */
using System.Reflection;
using Microsoft.Win32;

namespace SnapMark.Tests;

/// <summary>Install and uninstall through the installer window, under a test root of its own.</summary>
public sealed class InstallerTests
{
    /// <summary>
    /// The uninstall entry that installing must create while the test root is set. Its
    /// DisplayVersion decides the primary button's text in a later window.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SnapMark-SelfTest";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public void InstallThenUninstallRegistersAndRemovesEverything() => UnderTestRoot(root =>
    {
        // On an empty root nothing is installed yet, so the button reads Install and _installed
        // stays null.
        var setup = Show(InstallerForm.Mode.Install);
        Assert.Equal("Install", PrimaryText(setup));
        Assert.Null(Ui.Field<string?>(setup, "_installed"));
        Finish(setup);

        Assert.True(File.Exists(Installer.InstalledExe));
        Assert.True(File.Exists(Path.Combine(root, "StartMenu", "SnapMark.lnk")));
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal(Installer.Version, key?.GetValue("DisplayVersion"));
            // The exe path is quoted so a path with spaces stays one argument ahead of
            // --uninstall.
            Assert.Equal("\"" + Installer.InstalledExe + "\" --uninstall", key?.GetValue("UninstallString"));
        }
        Assert.True(Installer.StartAtLoginEnabled);

        // Launched again, the window finds the same version installed.
        var again = Show(InstallerForm.Mode.Install);
        Assert.Equal("Reinstall", PrimaryText(again));
        Assert.Equal(Installer.Version, Ui.Field<string?>(again, "_installed"));
        again.Close();

        // Uninstall has to remove all four things that install added: the folder, the Start menu
        // shortcut, the uninstall key and the sign-in Run value.
        Finish(Show(InstallerForm.Mode.Uninstall));
        Assert.False(Directory.Exists(Installer.InstallDir));
        Assert.False(File.Exists(Path.Combine(root, "StartMenu", "SnapMark.lnk")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        Assert.False(Installer.StartAtLoginEnabled);
    });

    [Fact]
    public void OlderVersionOffersUpdateAndToggleOffLeavesNoRunValue() => UnderTestRoot(_ =>
    {
        Finish(Show(InstallerForm.Mode.Install));
        // Writing an older DisplayVersion over the new one makes the next window see 0.9.0 and
        // offer an update.
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) key.SetValue("DisplayVersion", "0.9.0");

        var update = Show(InstallerForm.Mode.Install);
        Assert.Equal("Update to " + Installer.Version, PrimaryText(update));
        Assert.Equal("0.9.0", Ui.Field<string?>(update, "_installed"));
        // Sign-in is switched off before finishing, so the update must remove the Run value while
        // it records the new version.
        update.TestSetStartAtLogin(false);
        Finish(update);
        Assert.False(Installer.StartAtLoginEnabled);
        Assert.Equal(Installer.Version, Installer.InstalledVersion);

        // A reinstall starts from the current sign-in setting, now off.
        var again = Show(InstallerForm.Mode.Install);
        Assert.False(Ui.Field<bool>(again, "_startAtLogin"));
        again.Close();
    });

    [Fact]
    public void RunWithoutInstallingSetsRunPortable() => UnderTestRoot(_ =>
    {
        var setup = Show(InstallerForm.Mode.Install);
        // _secondary is the run-without-installing choice. It must set RunPortable and close the
        // window without writing an installed version.
        Ui.Field<UiItem>(setup, "_secondary").Click!();
        Assert.True(setup.RunPortable);
        Assert.True(setup.IsDisposed);
        Assert.Null(Installer.InstalledVersion);
    });

    static InstallerForm Show(InstallerForm.Mode mode)
    {
        var f = new InstallerForm(mode);
        f.Show();
        Ui.Pump(100);
        return f;
    }

    // Presses the primary button, waits for the background work, then closes the window.
    static void Finish(InstallerForm f)
    {
        f.TestClickPrimary();
        // The condition also accepts an error, and the next line then fails with the error's text
        // instead of a bare timeout.
        Assert.True(Ui.Until(() => f.TestIsDone || f.TestError != null, 30000));
        Assert.Null(f.TestError);
        f.Close();
    }

    static string PrimaryText(InstallerForm f) =>
        (string)typeof(InstallerForm).GetProperty("PrimaryText", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!;

    static void UnderTestRoot(Action<string> body)
    {
        // The "N" format gives 32 hex digits with no dashes, so each run gets a folder of its own.
        string root = Path.Combine(Path.GetTempPath(), "snapmark-install-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("SNAPMARK_TEST_ROOT", root);
        try { Ui.Run(() => body(root)); }
        finally
        {
            Environment.SetEnvironmentVariable("SNAPMARK_TEST_ROOT", null);
            // The false arguments keep cleanup from throwing when a test never created the key or
            // the Run value.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true)) run?.DeleteValue("SnapMark-SelfTest", false);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
