using System.Drawing;
using System.Windows.Forms;

namespace Drametor.Jp.Desktop;

/// <summary>
/// What the Notificações and Usuários panes share: one request at a time for the
/// current account, whose answers are dropped once ResetAccount starts the next
/// account, and a status line for progress and failures.
/// </summary>
public abstract class ManagementPane : UserControl
{
    protected static readonly Color ErrorColor = Color.FromArgb(160, 30, 30);
    protected static readonly Color DoneColor = Color.FromArgb(31, 103, 58);

    protected readonly ApiClient api;
    protected readonly Action expired;
    protected readonly CancellationToken token;
    protected readonly Label status = ManagementUi.Text("");
    protected bool busy;

    protected ManagementPane(ApiClient api, Action expired, CancellationToken token)
    {
        (this.api, this.expired, this.token) = (api, expired, token);
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        status.AccessibleRole = AccessibleRole.Alert;
    }

    /// <summary>True once the current account's data was read.</summary>
    public bool Loaded { get; protected set; }

    /// <summary>Counts the accounts: a request belongs to the generation it began in.</summary>
    protected int Generation { get; private set; }

    /// <summary>Forgets the previous account's data so the next account loads its own.</summary>
    public virtual void ResetAccount()
    {
        Generation++;
        busy = false;
        Loaded = false;
        if (IsDisposed) return;
        Report("", SystemColors.ControlText);
        UpdateControls();
    }

    protected abstract void UpdateControls();

    /// <summary>Runs one request with the pane busy; <paramref name="work"/> gets the check
    /// that its account is still the current one, to make before it shows an answer.</summary>
    protected async Task RunAsync(string progress, Func<Func<bool>, Task> work)
    {
        if (busy || IsDisposed) return;
        var current = Generation;
        bool Current() => current == Generation && !IsDisposed;
        busy = true;
        UpdateControls();
        Report(progress, SystemColors.ControlText);
        try { await work(Current); }
        catch (LoginRequiredException) { if (current == Generation) expired(); }
        catch (SessionChangedException) { }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) { if (Current()) Report(ManagementUi.Message(error), ErrorColor); }
        finally
        {
            if (current == Generation)
            {
                busy = false;
                if (!IsDisposed) UpdateControls();
            }
        }
    }

    protected void Report(string text, Color color)
    {
        status.ForeColor = color;
        status.Text = text;
    }
}
