/*
 * Each test runs the built installer under Mono inside its own Sandbox, then checks the files it
 * leaves, the uninstall entry that Mono keeps in an XML file, and the Start Menu folder in the
 * scratch directory. The wizard tests drive real windows with xdotool, so they need an X display
 * and rely on window titles, tab order and click positions. Installing is always done first, by a
 * silent run or through WizardInstall, and the uninstall tests act on what that install left.
 */
using System;
using System.IO;
using Xunit;

namespace DeskInbox.Installer.Tests;

/// <summary>
/// Each job of the installer, started as a user starts it. One class, so the tests run one at a time
/// and never share the X display's focus.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh HOME and scratch
    /// folder, and Dispose deletes them.
    /// </summary>
    private readonly Sandbox _sandbox = new();

    public void Dispose() => _sandbox.Dispose();

    [Fact]
    public void SilentInstallPutsTheAppUninstallerAndEntryIntoTheDefaultFolder()
    {
        Assert.Equal(0, _sandbox.Run(Sandbox.InstallerExe, "--silent"));
        // A second run reinstalls over the files that are there.
        Assert.Equal(0, _sandbox.Run(Sandbox.InstallerExe, "--silent"));

        Assert.True(File.Exists(Path.Combine(_sandbox.DefaultDir, "DeskInbox.exe")));
        Assert.True(File.Exists(_sandbox.Uninstaller));
        // This is the Start Menu folder, which lands in Scratch because Mono's Programs folder is
        // empty.
        Assert.True(Directory.Exists(Path.Combine(_sandbox.Scratch, "DeskInbox")));
        Assert.Equal("DeskInbox", _sandbox.Entry("DisplayName"));
        Assert.Equal(_sandbox.DefaultDir, _sandbox.Entry("InstallLocation"));
    }

    [Fact]
    public void WizardInstallsIntoTheTypedFolder()
    {
        string folder = Path.Combine(_sandbox.Home, "my apps", "DeskInbox");

        Assert.Equal(0, WizardInstall(folder));

        Assert.True(File.Exists(Path.Combine(folder, "DeskInbox.exe")));
        Assert.Equal(folder, _sandbox.Entry("InstallLocation"));
    }

    [Fact]
    public void WizardSaysWhyItCannotInstallAndStaysOpenToTryAgain()
    {
        string folder = Path.Combine(_sandbox.Home, "apps", "DeskInbox");
        var wizard = _sandbox.Start(Sandbox.InstallerExe);
        // With the folder box emptied, Install fails.
        Sandbox.Xdotool("search", "--sync", "--onlyvisible", "--name", "DeskInbox Setup", "windowfocus", "--sync", "key", "BackSpace");
        // Three Tabs reach the Launch box, space unticks it, and one more Tab reaches Install.
        Sandbox.Xdotool("key", "Tab", "Tab", "Tab", "space", "Tab", "Return");
        // Dismissing the error with Return hands focus back, and the wizard must still be open for
        // the next search to find it.
        Sandbox.Xdotool("search", "--sync", "--onlyvisible", "--name", "Error", "windowfocus", "--sync", "key", "Return");

        // The folder box and Install, clicked where the wizard lays them out.
        Sandbox.Xdotool("search", "--sync", "--onlyvisible", "--name", "DeskInbox Setup", "windowfocus", "--sync",
            "mousemove", "--window", "%1", "250", "190", "click", "1", "type", folder);
        // The coordinates are relative to %1, the first window the search matched.
        Sandbox.Xdotool("search", "--onlyvisible", "--name", "DeskInbox Setup", "mousemove", "--window", "%1", "510", "347", "click", "1");

        // If the wizard had closed after the error, no file would exist at the folder. If it never
        // closes, Exit throws after a minute.
        Assert.Equal(0, Sandbox.Exit(wizard));
        Assert.True(File.Exists(Path.Combine(folder, "DeskInbox.exe")));
    }

    [Fact]
    public void UninstallerRemovesTheFolderTheEntryNames()
    {
        string folder = Path.Combine(_sandbox.Home, "my apps", "DeskInbox");
        Assert.Equal(0, WizardInstall(folder));

        Assert.Equal(0, _sandbox.Run(Sandbox.InstallerExe, "--uninstall", "--silent"));

        // Removed polls for up to ten seconds because the folder is removed by a delayed rmdir
        // after the process ends.
        Assert.True(Sandbox.Removed(folder));
    }

    [Fact]
    public void UninstallerKeepsTheUsersOwnFilesInTheChosenFolder()
    {
        string folder = Path.Combine(_sandbox.Home, "Documents");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "mine");
        Assert.Equal(0, WizardInstall(folder));

        // Runs the uninstaller copy left in the chosen folder, not the one in DefaultDir.
        Assert.Equal(0, _sandbox.Run(Path.Combine(folder, "Uninstall-DeskInbox.exe"), "--silent"));

        Assert.False(File.Exists(Path.Combine(folder, "DeskInbox.exe")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(folder, "notes.txt")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SilentUninstallRemovesEverythingAndTheDataOnlyWhenPurged(bool purge)
    {
        InstallWithUserData();

        // The keep case passes "/S" instead of "--silent", so both spellings of silent are
        // exercised.
        string[] args = purge ? ["--silent", "--purge-data"] : ["/S"];
        Assert.Equal(0, _sandbox.Run(_sandbox.Uninstaller, args));

        Assert.Null(_sandbox.Entry("DisplayName"));
        Assert.False(Directory.Exists(Path.Combine(_sandbox.Scratch, "DeskInbox")));
        Assert.True(Sandbox.Removed(_sandbox.DefaultDir));
        // With purge true the data folder must be gone; with false it must still be there.
        Assert.Equal(!purge, Directory.Exists(_sandbox.UserData));
    }

    [Fact]
    public void AskingUninstallKeepsTheDataByDefault()
    {
        InstallWithUserData();

        var uninstaller = _sandbox.Start(_sandbox.Uninstaller);
        // Return takes the prompt's default answer, and the later check on UserData shows that
        // this keeps the data.
        Sandbox.Xdotool("search", "--sync", "--onlyvisible", "--name", "User Data", "windowfocus", "--sync", "key", "Return");
        Sandbox.Xdotool("search", "--sync", "--onlyvisible", "--name", "DeskInbox Uninstaller", "windowfocus", "--sync", "key", "Return");

        Assert.Equal(0, Sandbox.Exit(uninstaller));
        Assert.True(Directory.Exists(_sandbox.UserData));
        Assert.True(Sandbox.Removed(_sandbox.DefaultDir));
    }

    /// <summary>Types the folder into the wizard, unticks Launch and presses Install.</summary>
    private int WizardInstall(string folder)
    {
        var wizard = _sandbox.Start(Sandbox.InstallerExe);
        // type takes every word after it as text, so the keys go in a call of their own.
        Sandbox.Xdotool("search", "--sync", "--onlyvisible", "--name", "DeskInbox Setup", "windowfocus", "--sync", "type", folder);
        Sandbox.Xdotool("key", "Tab", "Tab", "Tab", "space", "Tab", "Return");
        return Sandbox.Exit(wizard);
    }

    private void InstallWithUserData()
    {
        Assert.Equal(0, _sandbox.Run(Sandbox.InstallerExe, "--silent"));
        // The data is written after installing so the uninstaller finds a user-data folder to keep
        // or purge.
        Directory.CreateDirectory(_sandbox.UserData);
        File.WriteAllText(Path.Combine(_sandbox.UserData, "items.db"), "saved");
    }
}
