using System.Diagnostics;
using Drametor.Updates;
using Microsoft.Win32;

namespace Drametor.Jp.Desktop;

/// <summary>This Windows account's installation: the installed copy, its start with
/// Windows and the hand-off to the uninstaller.</summary>
static class Installation
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "ZalrivexDrametorJpAlertas";
    private static string StartCommand => "\"" + Path.Combine(Package.InstallRoot, InstalledApp.ExecutableName) + "\" --background";

    public static bool IsInstalled => InstalledApp.IsInstalledExecutable(Application.ExecutablePath);

    public static bool StartupEnabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(RunValue) as string == StartCommand;
        }
        set
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) run.SetValue(RunValue, StartCommand);
            else run.DeleteValue(RunValue, false);
        }
    }

    /// <summary>Starts a copy of the updater outside the installed folder, which waits
    /// for this process to end and then removes the installation.</summary>
    public static void Uninstall()
    {
        var job = Package.CreateJob();
        var updater = Path.Combine(job, "Drametor.Updater.exe");
        File.Copy(Path.Combine(Package.InstallRoot, "Drametor.Updater.exe"), updater, false);
        using var process = Process.GetCurrentProcess();
        var start = new ProcessStartInfo(updater) { UseShellExecute = false, WorkingDirectory = job };
        foreach (var argument in new[] { "--uninstall", Environment.ProcessId.ToString(), process.StartTime.ToUniversalTime().Ticks.ToString() })
            start.ArgumentList.Add(argument);
        using var _ = Process.Start(start);
    }
}
