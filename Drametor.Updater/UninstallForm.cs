using Drametor.Updates;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Drametor.Updater;

/// <summary>
///     Small, non-closable window shown while the uninstaller removes the changes
///     it made to this Windows account.
/// </summary>
internal sealed class UninstallForm : Form
{
    private readonly Label message = new()
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(24),
        Text = "Concluindo a desinstalação do DRAMETOR…"
    };

    private bool removing = true;

    /// <summary>
    ///     Creates the uninstall completion window.
    /// </summary>
    /// <param name="args">The command-line arguments passed by Windows.</param>
    internal UninstallForm(string[] args)
    {
        Text = "Desinstalar DRAMETOR";
        ClientSize = new Size(500, 150);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Controls.Add(this.message);
        FormClosing += (_, e) =>
        {
            if (this.removing)
                e.Cancel = true;
        };
        Shown += async (_, _) =>
        {
            try
            {
                await Task.Run(() => Remove(args));
                this.message.Text = "DRAMETOR desinstalado. Você pode fechar esta janela.";
            }
            catch
            {
                this.message.Text =
                    "A desinstalação não foi concluída. Feche o DRAMETOR normalmente e tente novamente em Aplicativos do Windows. Nenhum outro programa foi encerrado.";
            }
            finally
            {
                this.removing = false;
            }
        };
    }

    /// <summary>
    ///     Waits for the caller, makes sure no installed DRAMETOR instance is running
    ///     and deletes the installation, autostart entry, URI scheme and shortcuts.
    /// </summary>
    /// <param name="args">The helper, caller process ID and start time.</param>
    /// <exception cref="InvalidDataException">The handoff arguments or caller process do not match.</exception>
    /// <exception cref="IOException">Waiting for the caller timed out or DRAMETOR is still running.</exception>
    private static void Remove(string[] args)
    {
        if (args.Length != 3 || !int.TryParse(args[1], out var processId) ||
            !long.TryParse(args[2], out var processStartTime))
            throw new InvalidDataException();
        var executable = Environment.ProcessPath;
        if (executable == null)
            throw new InvalidDataException();
        var jobDirectory = Path.GetDirectoryName(executable);
        Package.UseJobWorkingDirectory(jobDirectory);
        Package.RequireExternalUpdater(executable);
        try
        {
            using var caller = Process.GetProcessById(processId);
            if (caller.StartTime.ToUniversalTime().Ticks != processStartTime ||
                caller.SessionId != Process.GetCurrentProcess().SessionId ||
                !InstalledApp.IsInstalledExecutable(caller.MainModule?.FileName))
                throw new InvalidDataException();

            if (!caller.WaitForExit(120_000)) throw new IOException();
        }
        catch (ArgumentException)
        {
            /* The caller process has already ended. */
        }

        /* Uninstall is rare. Queue behind any update launcher instead of
         * killing an update process and leaving an update half way through
         * beneath this window.
         */
        using var mutex = new Mutex(false,
            @"Local\Zalrivex.DrametorJpAlertas." + Environment.UserName);
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(10_000);
        }
        catch (AbandonedMutexException)
        {
            /* The launcher that held it ended abnormally. */
            acquired = true;
        }

        if (!acquired) throw new IOException();

        try
        {
            foreach (var candidate in InstalledApp.ProcessNames.SelectMany(Process.GetProcessesByName))
            {
                using (candidate)
                {
                    if (InstalledApp.IsInstalledExecutable(candidate.MainModule?.FileName))
                        throw new IOException();
                }
            }

            InstallationRemoval.DeleteProgramDirectory(Package.InstallRoot, Package.InstallRoot);

            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                run?.DeleteValue("ZalrivexDrametorJpAlertas", false);
            }

            using (var command = Registry.CurrentUser.OpenSubKey(
                       @"Software\Classes\zalrivex-drametor\shell\open\command"))
            {
                if (new[] { InstalledApp.ExecutableName, InstalledApp.LegacyExecutableName }.Any(name =>
                        command?.GetValue("") as string == "\"" +
                        Path.Combine(Package.InstallRoot, name) + "\" --open-app \"%1\""))
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\zalrivex-drametor", false);
            }

            Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalrivexDrametorJpAlertas", false);

            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            string[] linkFolders =
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Zalrivex"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            ];
            foreach (var folder in linkFolders)
                foreach (var name in new[] { "DRAMETOR.lnk", "DRAMETOR Windows.lnk", "DRAMETOR Alertas.lnk",
                             "DRAMETOR João Pessoa - Alertas.lnk" })
                {
                    var link = Path.Combine(folder, name);
                    if (!File.Exists(link)) continue;
                    Package.NoReparse(link);
                    dynamic lnk = shell.CreateShortcut(link);
                    if (InstalledApp.IsInstalledExecutable((string)lnk.TargetPath)) File.Delete(link);
                }

            File.WriteAllText(Path.Combine(jobDirectory, "completed"), "uninstalled");
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }
}
