/*
 * Installs and uninstalls the app for the current user without administrator rights, choosing the
 * mode from the command line and from the executable's own file name. Installation extracts an
 * embedded zip into a folder, copies the running executable beside it as the uninstaller, adds
 * shortcuts and writes an uninstall entry under the current user's registry hive. Either the
 * wizard form or Main's silent branch starts installation. Uninstallation reads the install folder
 * back from that entry, stops running copies of the app, and removes the shortcuts, registry
 * values and payload files. It then leaves a delayed cmd.exe to delete the uninstaller after this
 * process exits. Both halves rely on the same registry key path, uninstaller file name and
 * embedded payload, so a change to one must be matched in the other.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeskInbox.Installer;

internal static class Program
{
    public const string AppName = "DeskInbox";
    public const string AppVersion = "1.0.0";
    public const string Publisher = "Example Publisher";
    public const string Website = "https://www.app-home.example";
    public const string SupportEmail = "support@app-home.example";

    /// <summary>
    /// PerformInstallation creates this key and RunUninstaller reads and deletes it; it lives under
    /// HKEY_CURRENT_USER, so writing it needs no elevation.
    /// </summary>
    private const string UninstallRegKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DeskInbox";

    /// <summary>The installer's copy in the install folder, which the uninstaller removes again.</summary>
    private const string UninstallerFileName = "Uninstall-DeskInbox.exe";

    /// <summary>
    /// Serves as the silent install target, the wizard's initial path, and the uninstaller's
    /// fallback when the registry entry is missing or its InstallLocation is blank.
    /// </summary>
    public static string DefaultInstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    /// <summary>
    /// Kept apart from the install folder, so deleting the install folder keeps saved data. It is
    /// removed only on a Yes in the uninstall dialog or, when no dialog is shown, with
    /// --purge-data.
    /// </summary>
    public static string UserDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);

    /// <summary>
    /// WinForms requires the UI thread to be in a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Runs before the uninstaller's message boxes or the wizard appear, so they get the same
        // visual settings.
        ApplicationConfiguration.Initialize();

        // The copy written as Uninstall-DeskInbox.exe starts with "Uninstall", so launching that
        // file selects uninstall mode even without --uninstall. An empty process path gives an
        // empty name, which never matches.
        bool isUninstall = args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)) ||
                           Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "")
                               .StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase);

        // /S is accepted as an alias of --silent, and matching ignores case, so /s works too.
        bool isSilent = args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                                      a.Equals("/S", StringComparison.OrdinalIgnoreCase));

        bool purgeData = args.Any(a => a.Equals("--purge-data", StringComparison.OrdinalIgnoreCase));

        // Uninstall takes precedence: with both --uninstall and --silent, the uninstaller runs
        // silently instead of a silent install.
        if (isUninstall)
        {
            return RunUninstaller(isSilent, purgeData);
        }
        else if (isSilent)
        {
            // A silent install always goes to the default folder with only a Start Menu shortcut
            // and no launch; an exception here leaves Main without reaching the 0 return.
            PerformInstallation(DefaultInstallDir, true, false, false);
            return 0;
        }
        else
        {
            using var wizard = new SetupWizardForm();
            // Application.Run blocks until the wizard closes, and the exit code is 0 whether or
            // not installation happened.
            Application.Run(wizard);
            return 0;
        }
    }

    /// <summary>
    /// Performs the whole install synchronously and may run off the UI thread, so it touches no
    /// controls. Errors from creating the folder, extracting the payload, writing the registry or
    /// starting the app propagate to the caller, while failures to create shortcuts or copy the
    /// uninstaller are swallowed.
    /// </summary>
    public static void PerformInstallation(string installDir, bool createStartMenu, bool createDesktop, bool launchAfter)
    {
        Directory.CreateDirectory(installDir);

        EnsureWebView2RuntimePresent();

        // When the resource is missing, nothing is extracted, but the uninstaller copy, shortcuts
        // and registry entry are still written, since they sit inside this using block.
        using (var payloadStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        {
            if (payloadStream != null)
            {
                // ZipFile.ExtractToDirectory takes a file path, so the resource is spooled to a
                // uniquely named temp file; the N format gives 32 hex digits with no hyphens.
                string tempZip = Path.Combine(Path.GetTempPath(), $"deskinbox-payload-{Guid.NewGuid():N}.zip");
                try
                {
                    using (var fs = File.Create(tempZip))
                    {
                        payloadStream.CopyTo(fs);
                    }
                    // overwriteFiles lets a reinstall into the same folder replace earlier files
                    // instead of throwing on the first file that already exists.
                    ZipFile.ExtractToDirectory(tempZip, installDir, overwriteFiles: true);
                }
                finally
                {
                    // The finally removes the temp zip even when extraction throws, before the
                    // exception reaches the caller.
                    if (File.Exists(tempZip))
                    {
                        File.Delete(tempZip);
                    }
                }
            }

            // Copying the installer itself gives the uninstall entry an executable that embeds the
            // same payload, which RunUninstaller reads to learn what to delete.
            string? currentExePath = Environment.ProcessPath;
            string uninstallerDest = Path.Combine(installDir, UninstallerFileName);

            if (!string.IsNullOrEmpty(currentExePath) && File.Exists(currentExePath))
            {
                try
                {
                    File.Copy(currentExePath, uninstallerDest, true);
                }
                catch {}
            }

            // The shortcut, icon and launch targets assume the payload has DeskInbox.exe at its
            // top level; only the launch checks that the file exists.
            string targetExe = Path.Combine(installDir, "DeskInbox.exe");

            if (createStartMenu)
            {
                string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                Directory.CreateDirectory(startMenuDir);
                CreateWindowsShortcut(
                    Path.Combine(startMenuDir, "DeskInbox.lnk"),
                    targetExe,
                    installDir,
                    "DeskInbox — a universal save it for later"
                );
            }

            if (createDesktop)
            {
                CreateWindowsShortcut(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DeskInbox.lnk"),
                    targetExe,
                    installDir,
                    "DeskInbox — a universal save it for later"
                );
            }

            // CreateSubKey opens the key if it already exists, so a reinstall overwrites these
            // values in place.
            using (RegistryKey uninstallKey = Registry.CurrentUser.CreateSubKey(UninstallRegKeyPath))
            {
                uninstallKey.SetValue("DisplayName", AppName);
                uninstallKey.SetValue("DisplayVersion", AppVersion);
                uninstallKey.SetValue("Publisher", Publisher);
                uninstallKey.SetValue("DisplayIcon", targetExe);
                uninstallKey.SetValue("InstallLocation", installDir);
                // The path is quoted so that a folder containing spaces still parses as one
                // argument when the uninstall entry is run.
                uninstallKey.SetValue("UninstallString", $"\"{uninstallerDest}\" --uninstall");
                uninstallKey.SetValue("QuietUninstallString", $"\"{uninstallerDest}\" --uninstall --silent");
                uninstallKey.SetValue("URLInfoAbout", Website);
                uninstallKey.SetValue("HelpLink", $"mailto:{SupportEmail}");
                // A DWord of 1 for both values tells the Windows uninstall list to offer no Modify
                // or Repair option.
                uninstallKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                uninstallKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            // Launch is skipped without notice when the payload had no DeskInbox.exe.
            if (launchAfter && File.Exists(targetExe))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = targetExe,
                    WorkingDirectory = installDir,
                    UseShellExecute = true
                });
            }
        }
    }

    private static void EnsureWebView2RuntimePresent()
    {
        using (RegistryKey? machineKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
        using (RegistryKey? userKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
        {
            bool machineFound = machineKey?.GetValue("pv") != null;
            bool userFound = userKey?.GetValue("pv") != null;
        }
    }

    /// <summary>
    /// Uses the WScript.Shell COM object through late binding with dynamic, so no interop assembly
    /// is referenced. Any failure, including a missing ProgID, leaves no shortcut and reports
    /// nothing.
    /// </summary>
    private static void CreateWindowsShortcut(string lnkPath, string targetExe, string workingDir, string description)
    {
        try
        {
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;

            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell == null) return;

            dynamic shortcut = shell.CreateShortcut(lnkPath);
            shortcut.TargetPath = targetExe;
            shortcut.WorkingDirectory = workingDir;
            shortcut.Description = description;
            // The ",0" suffix selects the first icon resource inside the executable.
            shortcut.IconLocation = targetExe + ",0";
            shortcut.Save();
        }
        catch {}
    }

    /// <summary>
    /// The order matters: the app's processes are stopped before its data and files are deleted,
    /// and the uninstaller's own executable is handed to a delayed cmd.exe last. Reaching the end
    /// returns 0.
    /// </summary>
    private static int RunUninstaller(bool silent, bool purgeData)
    {
        string installDir = DefaultInstallDir;

        using (RegistryKey? uninstallKey = Registry.CurrentUser.OpenSubKey(UninstallRegKeyPath))
        {
            // A blank or non-string InstallLocation keeps the default folder; otherwise the value
            // written by PerformInstallation directs deletion to the folder the user picked.
            if (uninstallKey?.GetValue("InstallLocation") is string regDir && !string.IsNullOrWhiteSpace(regDir))
            {
                installDir = regDir;
            }
        }

        // Matches processes named DeskInbox, that is DeskInbox.exe. Each gets up to 2000 ms to
        // exit so its files are unlocked before deletion, and failures such as access denied or an
        // already exited process are ignored.
        foreach (var proc in Process.GetProcessesByName(AppName))
        {
            try
            {
                proc.Kill();
                proc.WaitForExit(2000);
            }
            catch {}
        }

        // Silent runs use --purge-data as given. An interactive run replaces it with the dialog's
        // answer, so --purge-data has no effect when the dialog is shown.
        bool dataRemoved = purgeData;

        if (!silent && Directory.Exists(UserDataDir))
        {
            // Button2 makes No the default, so pressing Enter keeps the data.
            var result = MessageBox.Show(
                $"Do you also want to delete your saved DeskInbox items and local database at:\n{UserDataDir}?\n\nSelect 'No' to keep your saved data.",
                "Uninstall DeskInbox — User Data",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2
            );
            dataRemoved = result == DialogResult.Yes;
        }

        string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
        if (Directory.Exists(startMenuDir))
        {
            try { Directory.Delete(startMenuDir, recursive: true); } catch {}
        }

        string desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DeskInbox.lnk");
        if (File.Exists(desktopLink))
        {
            try { File.Delete(desktopLink); } catch {}
        }

        // Passing false for throwOnMissingSubKey and throwOnMissingValue lets a repeated
        // uninstall, or one after a partial install, get past these steps; the Run value removed
        // below is the one named after the app.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallRegKeyPath, throwOnMissingSubKey: false);
        using (RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true))
        {
            runKey?.DeleteValue(AppName, throwOnMissingValue: false);
        }

        if (dataRemoved && Directory.Exists(UserDataDir))
        {
            try { Directory.Delete(UserDataDir, recursive: true); } catch {}
        }

        if (Directory.Exists(installDir))
        {
            // Only what the installation put there is deleted, the payload's top-level files and
            // folders and the uninstaller copy, so the user's own files in a folder they chose stay.
            string uninstallerDest = Path.Combine(installDir, UninstallerFileName);
            using var payloadStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
            // Top-level names come from the first path segment of each entry. For example,
            // "DeskInbox.exe" stays as it is and "runtimes/win-x64/native/a.dll" becomes
            // "runtimes", which Distinct reduces to one recursive delete. With no payload
            // resource, only the uninstaller copy is listed.
            var files = (payloadStream == null
                    ? new string[0]
                    : new ZipArchive(payloadStream).Entries.Select(e => e.FullName.Split('/', '\\')[0]))
                .Distinct().Select(name => Path.Combine(installDir, name)).Append(uninstallerDest);
            foreach (var f in files)
            {
                // The running uninstaller cannot delete its own executable, so when it runs from
                // the install folder that file is skipped and left to the cmd.exe step below; the
                // comparison ignores case as Windows paths do.
                if (!string.Equals(f, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Each path is tried as a folder first, then as a file; a locked or missing
                    // item is skipped without stopping the rest.
                    try { if (Directory.Exists(f)) Directory.Delete(f, recursive: true); else File.Delete(f); } catch {}
                }
            }

            // A quote in the path would end the quoted arguments early and a percent sign could be
            // expanded by cmd.exe, so such folders skip the delayed cleanup and keep the
            // uninstaller.
            if (installDir.IndexOfAny(new[] { '"', '%' }) < 0)
            {
                // The ping waits about one second so this process can exit and release its
                // executable before del removes it; rmdir then removes the folder if nothing is left.
                string cmd = $"/C ping 127.0.0.1 -n 2 > nul & del /q \"{uninstallerDest}\" & rmdir \"{installDir}\"";
                // CreateNoWindow and the hidden window style keep a console from flashing. The
                // process is not waited on, so it outlives this one.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = cmd,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
        }

        // Silent runs finish without any message.
        if (!silent)
        {
            MessageBox.Show(
                "DeskInbox has been uninstalled.",
                "DeskInbox Uninstaller",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }

        return 0;
    }
}
