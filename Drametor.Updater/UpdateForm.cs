/*
 * A WinForms dialog that installs or updates the application in place. It runs in one of two
 * modes. With no arguments, it checks for a release, verifies it, creates a job folder and
 * downloads the package. With exactly eight arguments, it resumes a job folder that a running copy
 * of the app prepared. Both modes then resolve the release and reject versions that are not newer
 * than the installed one. They verify and extract the archive into a candidate folder and pass it
 * to Commit, which waits for the parent process, takes a per-user mutex and swaps the candidate
 * into the install root. The busy and committing flags, read by the cancel button and the closing
 * handler, decide whether closing is refused and whether cancellation is still possible.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Drametor.Updates;

namespace Drametor.Updater;

sealed class UpdateForm : Form
{
    readonly Label title = new()
    {
        Text = "Atualizar o DRAMETOR",
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 20F),
        Margin = new Padding(0, 0, 0, 16),
    };

    readonly Label detail = new()
    {
        Text = "Instale a versão atual e receba as próximas atualizações dentro do aplicativo.",
        AutoSize = true,
        MaximumSize = new Size(510, 0),
        Margin = new Padding(0, 0, 0, 20),
    };

    readonly ProgressBar progress = new()
    {
        Width = 500,
        Height = 12,
        AccessibleName = "Progresso da atualização",
        Margin = new Padding(0, 0, 0, 20),
    };

    readonly Button start = new()
    {
        Text = "&Instalar / atualizar",
        AutoSize = true,
        MinimumSize = new Size(160, 44),
        BackColor = Color.FromArgb(28, 101, 57),
        ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat,
    };

    readonly Button cancel = new()
    {
        Text = "&Cancelar",
        AutoSize = true,
        MinimumSize = new Size(110, 44),
        Margin = new Padding(12, 0, 0, 0),
    };

    /// <summary>
    /// Empty for an interactive run, eight tokens for job mode; RunAsync rejects any other count.
    /// </summary>
    readonly string[] args;
    /// <summary>
    /// One token source serves the whole run; once cancelled it stays cancelled, and the finally
    /// block hides start, so a form runs at most one attempt.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// True while RunAsync runs; it turns Cancel into a cancellation request and makes the form
    /// refuse to close.
    /// </summary>
    bool busy;
    /// <summary>
    /// Set once the swap begins; closing is still refused but no longer cancels, because the
    /// install must not be interrupted midway.
    /// </summary>
    bool committing;

    internal UpdateForm(string[] args)
    {
        this.args = args;

        Text = "DRAMETOR · Atualização";
        Font = new Font("Segoe UI", 11F);
        BackColor = Color.White;
        ClientSize = new Size(580, 310);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(32), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { start, cancel });
        layout.Controls.AddRange(new Control[] { title, detail, progress, buttons });
        Controls.Add(layout);

        start.Click += async (_, _) => await RunAsync();
        cancel.Click += (_, _) =>
        {
            if (busy) stop.Cancel();
            else Close();
        };
        // Before committing, a close attempt only requests cancellation; the user closes again
        // after RunAsync has reported the result.
        FormClosing += (_, e) =>
        {
            if (!busy) return;
            e.Cancel = true;
            if (!committing) stop.Cancel();
        };
        // In job mode the update starts as soon as the window appears, without waiting for the
        // user, because the parent app is waiting on the ready event.
        Shown += async (_, _) =>
        {
            if (args.Length > 0) await RunAsync();
        };
    }

    async Task RunAsync()
    {
        // Guards against re-entry, since both Shown and the start button call this.
        if (busy) return;
        busy = true;
        start.Enabled = false;

        var completed = false;
        string? job = null;
        // Tracks the current phase so failures are recorded and described by phase.
        var step = UpdateStep.Prepare;
        try
        {
            Package.RequireExternalUpdater(Environment.ProcessPath
                ?? throw new InvalidDataException());

            int? parent = null;
            long parentStart = 0;
            string? ready = null;
            string? folder = null;
            // The expected order is --job folder --parent pid --started ticks --ready name; any
            // other shape is rejected.
            if (args.Length == 8 && args[0] == "--job" && args[2] == "--parent" && args[4] == "--started" && args[6] == "--ready")
            {
                folder = Path.GetFullPath(args[1]);
                // The folder must be a direct child of JobsRoot whose name is exactly 32 lowercase
                // hex characters; \A and \z anchor the whole name, so uppercase or a trailing
                // newline fails.
                if (!string.Equals(Path.GetDirectoryName(folder), Package.JobsRoot, StringComparison.OrdinalIgnoreCase)
                    || !Regex.IsMatch(Path.GetFileName(folder), @"\A[a-f0-9]{32}\z"))
                    throw new InvalidDataException();
                Package.NoReparse(folder);

                // Malformed numbers throw FormatException, which falls to the general catch.
                parent = int.Parse(args[3]);
                parentStart = long.Parse(args[5]);
                ready = @"Local\Zalrivex.DrametorUpdate." + Path.GetFileName(folder);
                // The ready argument must equal the name derived from the folder, and release.json
                // must be at most one hour old.
                if (args[7] != ready
                    || File.GetLastWriteTimeUtc(Path.Combine(folder, "release.json")) < DateTime.UtcNow.AddHours(-1))
                    throw new InvalidDataException();

                Package.UseJobWorkingDirectory(folder);
                job = folder;
            }
            else if (args.Length != 0)
            {
                throw new InvalidDataException();
            }

            string releaseJson;

            if (folder is null)
            {
                if (RunningApp()) throw new InvalidOperationException("Saia pela folha DRAMETOR perto do relógio → Sair e parar os alertas. Depois abra este instalador novamente.");
                detail.Text = "Verificando a versão disponível…";
                step = UpdateStep.Download;
                using var transport = new Transport();
                releaseJson = await transport.CheckAsync(stop.Token);
                Release verified = Release.Verify(releaseJson);
                folder = Package.CreateJob();
                Package.UseJobWorkingDirectory(folder);
                job = folder;
                // The raw release JSON is stored in the job so the Verify step works from the same
                // record in both modes.
                File.WriteAllText(Path.Combine(folder, "release.json"), releaseJson);
                detail.Text = $"Baixando DRAMETOR {verified.Version}…";
                // Progress<int> created on the UI thread posts its reports back to that thread, so
                // setting progress.Value there is allowed.
                await transport.DownloadAsync(verified, Path.Combine(folder, "package.zip"), new Progress<int>(v => progress.Value = v), stop.Token);
            }
            else
            {
                releaseJson = File.ReadAllText(Path.Combine(folder, "release.json"));
            }

            step = UpdateStep.Verify;
            Release release;
            using (var transport = new Transport())
                release = await InstallationRelease.ResolveAsync(releaseJson, transport.CheckAsync, stop.Token);
            var versionFile = InstalledApp.VersionFile(Package.InstallRoot);
            // A fresh install has no version file, so the check is skipped and installation
            // proceeds.
            if (File.Exists(versionFile)
                && !release.IsNewerThan(AssemblyName.GetAssemblyName(versionFile).Version))
                throw new InvalidOperationException("Este computador já está nesta versão ou em uma versão mais recente.");

            detail.Text = "Conferindo o pacote e preparando a instalação…";
            progress.Style = ProgressBarStyle.Marquee;
            var zip = Path.Combine(folder, "package.zip");
            var candidate = Path.Combine(folder, "candidate");
            // The token only stops the task from starting; once verification and extraction begin,
            // they run to the end.
            await Task.Run(() =>
            {
                Package.VerifyArchive(zip, release);
                Package.Extract(zip, candidate);
            }, stop.Token);
            if (AssemblyName.GetAssemblyName(Path.Combine(candidate, "DRAMETOR.dll")).Version.ToString(3) != release.Version
                || !File.Exists(Path.Combine(candidate, InstalledApp.ExecutableName)))
                throw new InvalidDataException();

            // This is the last cancellation point; Commit runs without the token.
            stop.Token.ThrowIfCancellationRequested();
            detail.Text = "O DRAMETOR será reaberto após a atualização. Seu login e suas configurações serão mantidos.";
            committing = true;
            cancel.Enabled = false;
            step = UpdateStep.Install;
            // Runs off the UI thread because Commit can block up to 120 s for the parent and 10 s
            // for the mutex.
            await Task.Run(() => Commit(candidate, parent, parentStart, ready, release));
            // Set right after the swap, so any later failure tells the user the update was
            // applied.
            completed = true;

            step = UpdateStep.Reopen;
            detail.Text = $"DRAMETOR {release.Version} instalado. Abrindo o aplicativo…";
            progress.Style = ProgressBarStyle.Continuous;
            progress.Value = 100;
            Process.Start(new ProcessStartInfo(Path.Combine(Package.InstallRoot, InstalledApp.ExecutableName))
            {
                UseShellExecute = true,
                WorkingDirectory = Package.InstallRoot,
            });

            // The marker and zip cleanup are best effort; only IOException is ignored.
            try { File.WriteAllText(Path.Combine(folder, "completed"), "ok"); }
            catch (IOException) { }
            try { File.Delete(zip); } catch (IOException) { }
            // Clearing busy first lets FormClosing allow this Close.
            busy = false;
            Close();
        }
        catch (OperationCanceledException)
        {
            detail.Text = "Atualização cancelada. A instalação anterior foi mantida.";
        }
        catch (Exception error)
        {
            UpdateFailure.Record(job, step, error);
            // InvalidOperationException messages are written for the user and shown as is; other
            // errors are described by phase.
            detail.Text = completed
                ? "O DRAMETOR foi atualizado. Se a janela não abriu, use o atalho DRAMETOR no menu Iniciar."
                : error is InvalidOperationException ? error.Message : UpdateFailure.Describe(step, error);
        }
        finally
        {
            busy = committing = false;
            start.Visible = false;
            cancel.Enabled = true;
            cancel.Text = "&Fechar";
            progress.Style = ProgressBarStyle.Continuous;
        }
    }

    static void Commit(string candidate, int? parentId, long parentStart, string? ready, Release release)
    {
        // The pid is accepted only if its UTC start ticks, session and main module all match,
        // which ties it to that exact process rather than to a reused id.
        if (parentId is int pid)
        {
            using var process = Process.GetProcessById(pid);
            if (process.StartTime.ToUniversalTime().Ticks != parentStart
                || process.SessionId != Process.GetCurrentProcess().SessionId
                || !InstalledApp.IsInstalledExecutable(process.MainModule?.FileName))
                throw new InvalidDataException();
            // Signals the parent through the named event, then waits up to 120 s for it to exit.
            using var done = EventWaitHandle.OpenExisting(ready!);
            done.Set();
            if (!process.WaitForExit(TimeSpan.FromSeconds(120)))
                throw new InvalidOperationException("O DRAMETOR ainda está aberto. A atualização não foi aplicada; saia normalmente e tente outra vez.");
        }

        using var mutex = new Mutex(false, @"Local\Zalrivex.DrametorJpAlertas." + Environment.UserName);
        bool held;
        // An abandoned mutex passes ownership to this thread, so it counts as held.
        try { held = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
        catch (AbandonedMutexException) { held = true; }
        if (!held) throw new InvalidOperationException("O DRAMETOR foi aberto novamente. Saia normalmente e tente outra vez.");
        try
        {
            // Both checks are repeated under the mutex, because the app or another updater may
            // have acted since RunAsync checked.
            if (RunningApp()) throw new InvalidOperationException("O DRAMETOR ainda está aberto. Saia normalmente e tente outra vez.");
            Directory.CreateDirectory(Path.GetDirectoryName(Package.InstallRoot)!);
            Package.Recover(Package.InstallRoot);
            var versionFile = InstalledApp.VersionFile(Package.InstallRoot);
            if (File.Exists(versionFile) && !release.IsNewerThan(AssemblyName.GetAssemblyName(versionFile).Version))
                throw new InvalidOperationException("O DRAMETOR já está nesta versão ou em uma versão mais recente.");
            Package.Swap(candidate, Package.InstallRoot);
        }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// A process whose main module can't be read counts as running, so the check leans toward
    /// refusing; each Process object is disposed after it is inspected.
    /// </summary>
    static bool RunningApp() => InstalledApp.ProcessNames.SelectMany(Process.GetProcessesByName).Any(process =>
    {
        using (process)
        {
            try { return InstalledApp.IsInstalledExecutable(process.MainModule?.FileName); }
            catch { return true; }
        }
    });
}
