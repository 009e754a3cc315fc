using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace DeskInbox.Installer.Tests;

/// <summary>
/// A temporary HOME and scratch current directory for the built installer, run under Mono as a
/// user runs it: it installs, registers and uninstalls inside them and nowhere else.
/// </summary>
public sealed class Sandbox : IDisposable
{
    public static readonly string InstallerExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeskInbox.Installer.exe");

    // stubs/ goes first on PATH, as in the README's start command, for its cmd.exe.
    private static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

    private readonly string _root = Path.Combine(Path.GetTempPath(), "deskinbox-test-" + Guid.NewGuid().ToString("N"));

    public Sandbox()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Scratch);
    }

    public string Home => Path.Combine(_root, "home");

    /// <summary>The current directory, where Mono's empty Programs folder puts the Start Menu folder.</summary>
    public string Scratch => Path.Combine(_root, "scratch");

    public string DefaultDir => Path.Combine(Home, ".local", "share", "Programs", "DeskInbox");

    /// <summary>The copy of the installer that an installation leaves in the default folder.</summary>
    public string Uninstaller => Path.Combine(DefaultDir, "Uninstall-DeskInbox.exe");

    public string UserData => Path.Combine(Home, ".local", "share", "DeskInbox");

    /// <summary>Starts <paramref name="exe"/> under Mono with this HOME and current directory.</summary>
    public Process Start(string exe, params string[] args)
    {
        var info = new ProcessStartInfo("mono", Quote(new[] { exe }.Concat(args)))
        {
            UseShellExecute = false,
            WorkingDirectory = Scratch
        };
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(info)!;
    }

    public int Run(string exe, params string[] args) => Exit(Start(exe, args));

    /// <summary>Waits at most a minute for the process and gives its exit code.</summary>
    public static int Exit(Process process)
    {
        using (process)
        {
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                throw new TimeoutException($"{process.StartInfo.FileName} {process.StartInfo.Arguments} did not end");
            }
            return process.ExitCode;
        }
    }

    /// <summary>Drives the windows on the X display with xdotool.</summary>
    public static void Xdotool(params string[] args) =>
        Exit(Process.Start(new ProcessStartInfo("xdotool", Quote(args)) { UseShellExecute = false })!);

    /// <summary>A value of the HKCU uninstall entry, read from the file in which Mono keeps it.</summary>
    public string? Entry(string name)
    {
        string values = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows",
            "currentversion", "uninstall", "deskinbox", "values.xml");
        return File.Exists(values)
            ? XDocument.Load(values).Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value
            : null;
    }

    /// <summary>Whether the folder is gone within ten seconds, the time the delayed rmdir may take.</summary>
    public static bool Removed(string folder)
    {
        for (int i = 0; i < 100 && Directory.Exists(folder); i++)
        {
            Thread.Sleep(100);
        }
        return !Directory.Exists(folder);
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch {}
    }

    private static string Quote(System.Collections.Generic.IEnumerable<string> args) =>
        string.Join(" ", args.Select(a => "\"" + a + "\""));

    private static string FindStubs(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir)!);
}
