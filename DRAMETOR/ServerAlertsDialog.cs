/*
 * Shows the alerts the service still holds open and its recent events in two grids, both filled
 * from one snapshot request, and lets the user acknowledge a single selected alert. LoadAsync
 * fetches the snapshot, Fill rebuilds both grids and keeps the selection, and UpdateControls sets
 * the buttons from the busy, acknowledging and loaded flags. AcknowledgeAsync sends the
 * acknowledgement and then reloads with a success message. Every request uses a linked token that
 * is cancelled once the window has closed. A lost or changed session closes the window.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Drametor.Jp.Desktop;

/// <summary>
/// Ocorrências e histórico: the conditions the service still holds open for this
/// account's cities, with acknowledgement, and the recent events behind them.
/// </summary>
public sealed class ServerAlertsDialog : Form
{
    /// <summary>
    /// Used for failures reported in the status line; DoneColor marks the success message shown
    /// after an acknowledgement.
    /// </summary>
    private static readonly Color ErrorColor = Color.FromArgb(160, 30, 30);
    private static readonly Color DoneColor = Color.FromArgb(31, 103, 58);

    private readonly ApiClient api;
    private readonly Action expired;
    private readonly CancellationTokenSource closing;
    private readonly DataGridView alerts = ManagementUi.Grid("Cidade", "Ocorrência", "Descrição", "Desde", "Ciente");
    private readonly DataGridView events = ManagementUi.Grid("Cidade", "Evento", "Descrição", "Quando", "Tipo");
    private readonly Button acknowledge = ManagementUi.Button("&Ciente", true);
    private readonly Button reload = ManagementUi.Button("A&tualizar");
    private readonly Button close = ManagementUi.Button("Fechar");
    private readonly Label status = ManagementUi.Text("");
    /// <summary>
    /// busy blocks overlapping requests, acknowledging also keeps the window from closing, and
    /// loaded keeps Ciente disabled until a first snapshot has been shown.
    /// </summary>
    private bool busy, acknowledging, loaded;

    public ServerAlertsDialog(ApiClient api, Action expired, CancellationToken token)
    {
        (this.api, this.expired) = (api, expired);
        // Closing the window abandons a load still under way.
        closing = CancellationTokenSource.CreateLinkedTokenSource(token);
        Text = "Ocorrências e histórico · DRAMETOR";
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;
        // Falls back to 1024×768 when there is no primary screen.
        var work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
        // Caps the window at 980×700 and keeps it 24 px inside the working area: on an 800 px wide
        // area the width becomes 776.
        Size = new Size(Math.Min(980, work.Width - 24), Math.Min(700, work.Height - 24));
        MinimumSize = new Size(680, 500);
        StartPosition = FormStartPosition.CenterParent;
        ShowIcon = false;
        MinimizeBox = false;
        alerts.AccessibleName = "Ocorrências abertas";
        events.AccessibleName = "Eventos recentes";
        // The five weights add up to 100, so each is a percentage share of the grid width.
        Weigh(alerts, 16, 20, 38, 13, 13);
        Weigh(events, 16, 20, 38, 13, 13);
        status.AccessibleRole = AccessibleRole.Alert;
        status.Margin = new Padding(0, 8, 0, 0);
        close.DialogResult = DialogResult.Cancel;
        CancelButton = close;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(24, 20, 24, 16) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each control takes the next row, and its tab index equals that row, so Tab moves top to
        // bottom in layout order.
        void Row(Control control, SizeType size = SizeType.AutoSize, float height = 0)
        {
            layout.RowStyles.Add(new RowStyle(size, height));
            control.TabIndex = layout.RowCount;
            layout.Controls.Add(control, 0, layout.RowCount++);
        }
        Row(ManagementUi.Heading("Ocorrências e histórico"));
        Row(Title("Ocorrências abertas"));
        Row(alerts, SizeType.Percent, 55);
        Row(ManagementUi.Actions(acknowledge, reload, close));
        Row(Title("Eventos recentes"));
        Row(events, SizeType.Percent, 45);
        Row(status);
        Controls.Add(layout);
        // Lets the status text wrap at the layout's inner width, never narrower than 200 px.
        layout.SizeChanged += (_, _) => status.MaximumSize = new Size(Math.Max(200, layout.ClientSize.Width - layout.Padding.Horizontal - 4), 0);

        acknowledge.Click += async (_, _) => await AcknowledgeAsync();
        reload.Click += async (_, _) => await LoadAsync(null);
        alerts.SelectionChanged += (_, _) => UpdateControls();
        // The first load starts on Shown, so the window is drawn before the request runs.
        Shown += async (_, _) => await LoadAsync(null);
        // Only an acknowledgement holds the window: a load may be abandoned.
        FormClosing += (_, e) => { if (acknowledging) e.Cancel = true; };
        // Cancelling here abandons any load or acknowledgement still waiting on the service.
        FormClosed += (_, _) => closing.Cancel();
        UpdateControls();
    }

    /// <summary>
    /// Gives an alert only when exactly one row is selected; no selection or a multiple selection
    /// gives null.
    /// </summary>
    private ServerAlert? Selected => alerts.SelectedRows.Count == 1 ? alerts.SelectedRows[0].Tag as ServerAlert : null;

    private async Task LoadAsync(string? done)
    {
        // Re-entry guard: a click while a request runs is dropped, not queued.
        if (busy || IsDisposed) return;
        busy = true;
        UpdateControls();
        status.ForeColor = SystemColors.ControlText;
        status.Text = "Carregando ocorrências…";
        try
        {
            var snapshot = await api.SnapshotAsync(closing.Token);
            // The window may have been closed and disposed during the await, so no control is
            // touched then.
            if (IsDisposed) return;
            Fill(snapshot!);
            loaded = true;
            // Counts alerts with no acknowledgement time; a missing list counts as 0.
            var open = snapshot!.Alerts?.Count(alert => alert.AcknowledgedAtUtc is null) ?? 0;
            // With 2 open alerts and 1 event this reads "Atualizado às 14:05 · 2 ocorrências sem
            // ciência · 1 evento recente.", using local time.
            var summary = $"Atualizado às {DateTime.Now:HH:mm} · "
                + Count(open, "nenhuma ocorrência sem ciência", "ocorrência sem ciência", "ocorrências sem ciência") + " · "
                + Count(events.Rows.Count, "nenhum evento recente", "evento recente", "eventos recentes") + ".";
            // A done message, passed only after an acknowledgement, is put before the summary and
            // shown in green.
            status.ForeColor = done is null ? SystemColors.ControlText : DoneColor;
            status.Text = done is null ? summary : done + " " + summary;
        }
        catch (LoginRequiredException) { busy = false; expired(); Close(); }
        catch (SessionChangedException) { busy = false; Close(); }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { busy = false; if (!IsDisposed && Visible) Close(); }
        catch (Exception error)
        {
            // Other failures stay in the window as red status text, and the grids keep what they
            // last showed.
            if (!IsDisposed) { status.ForeColor = ErrorColor; status.Text = ManagementUi.Message(error); }
        }
        finally
        {
            // Runs on every path, including the early returns above, so the flag never stays set.
            busy = false;
            if (!IsDisposed) UpdateControls();
        }
    }

    private async Task AcknowledgeAsync()
    {
        // Does nothing while busy or when there is not exactly one selected alert.
        if (busy || Selected is not { } alert) return;
        // An alert that is already acknowledged only gets a message; no request is sent.
        if (alert.AcknowledgedAtUtc is not null)
        {
            status.ForeColor = SystemColors.ControlText;
            status.Text = "Esta ocorrência já está marcada como ciente.";
            return;
        }
        // acknowledging makes FormClosing refuse to close and disables Fechar until the service
        // answers.
        busy = acknowledging = true;
        UpdateControls();
        status.ForeColor = SystemColors.ControlText;
        status.Text = "Registrando ciência…";
        try
        {
            await api.AcknowledgeAsync(alert.Id, closing.Token);
        }
        catch (LoginRequiredException) { busy = acknowledging = false; expired(); Close(); return; }
        catch (SessionChangedException) { busy = acknowledging = false; Close(); return; }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { busy = acknowledging = false; if (!IsDisposed && Visible) Close(); return; }
        catch (Exception error)
        {
            // This method has no finally, so each exit path clears the flags itself and re-enables
            // the buttons.
            busy = acknowledging = false;
            if (!IsDisposed) { status.ForeColor = ErrorColor; status.Text = ManagementUi.Message(error); UpdateControls(); }
            return;
        }
        // Must be cleared before LoadAsync, which returns at once while busy is set.
        busy = acknowledging = false;
        if (IsDisposed) return;
        // Reloads so the grid shows the new acknowledgement time, with the success text put before
        // the summary.
        await LoadAsync("Ocorrência marcada como ciente.");
    }

    private void Fill(PanelSnapshot snapshot)
    {
        // The selected Id is read before the rows are cleared, since Selected reads the rows.
        var selected = Selected?.Id;
        alerts.Rows.Clear();
        // Unacknowledged alerts come first (false sorts before true), and each group is newest
        // first by FirstSeenUtc.
        foreach (var alert in (snapshot.Alerts ?? [])
            .OrderBy(alert => alert.AcknowledgedAtUtc is not null)
            .ThenByDescending(alert => alert.FirstSeenUtc))
        {
            var index = alerts.Rows.Add(alert.CityName, alert.Title, alert.Description, When(alert.FirstSeenUtc),
                alert.AcknowledgedAtUtc is { } acknowledged ? When(acknowledged) : "Não");
            var row = alerts.Rows[index];
            // Selected and the selection restore read the alert back from the row's Tag.
            row.Tag = alert;
            row.Cells[2].ToolTipText = alert.Description;
            // Acknowledged rows are greyed out.
            if (alert.AcknowledgedAtUtc is not null) row.DefaultCellStyle.ForeColor = SystemColors.GrayText;
        }
        // Keep the row that was selected; otherwise start on the first one.
        alerts.ClearSelection();
        // Matches the previous selection by Id; when it is gone the first row is used, and an
        // empty grid keeps no selection.
        var keep = alerts.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => (row.Tag as ServerAlert)?.Id == selected)
            ?? (alerts.Rows.Count > 0 ? alerts.Rows[0] : null);
        if (keep is not null)
        {
            // Setting CurrentCell moves the grid's current row to the kept row before it is marked
            // selected.
            alerts.CurrentCell = keep.Cells[0];
            keep.Selected = true;
        }
        events.Rows.Clear();
        // Events are listed newest first, and no row is left selected in this grid.
        foreach (var item in (snapshot.Events ?? []).OrderByDescending(item => item.OccurredUtc))
        {
            var index = events.Rows.Add(item.CityName, item.Title, item.Description, When(item.OccurredUtc), Kind(item.Type));
            events.Rows[index].Cells[2].ToolTipText = item.Description;
        }
        events.ClearSelection();
        UpdateControls();
    }

    private void UpdateControls()
    {
        // Ciente needs an idle window, a completed load and a selected alert that is not yet
        // acknowledged.
        acknowledge.Enabled = !busy && loaded && Selected is { AcknowledgedAtUtc: null };
        reload.Enabled = !busy;
        // Fechar stays usable during a load, which may be abandoned, and is disabled only while
        // acknowledging.
        close.Enabled = !acknowledging;
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Converts to local time as day/month hour:minute, without the year; the invariant culture
    /// keeps the separators fixed.
    /// </summary>
    private static string When(DateTimeOffset value) => value.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// The two known event types get labels, null or empty shows a dash, and any other type is
    /// shown as received.
    /// </summary>
    private static string Kind(string? type) => type switch
    {
        "abertura" => "Abertura",
        "normalizacao" => "Normalização",
        null or "" => "—",
        _ => type
    };

    /// <summary>
    /// 0 gives the "none" text, 1 gives "1 evento recente", and 3 gives "3 eventos recentes".
    /// </summary>
    private static string Count(int value, string none, string one, string many) =>
        value == 0 ? none : value == 1 ? "1 " + one : $"{value} {many}";

    private static Label Title(string text) => new()
    {
        Text = text, AutoSize = true, Margin = new Padding(0, 8, 0, 6), Font = new Font("Segoe UI Semibold", 11F)
    };

    /// <summary>
    /// Applies weights from column 0 onward and turns off header sorting, so the order Fill sets is
    /// kept. Columns 3 and 4 are assumed to exist and get a 96 px minimum.
    /// </summary>
    private static void Weigh(DataGridView grid, params float[] weights)
    {
        for (var i = 0; i < weights.Length; i++)
        {
            grid.Columns[i].FillWeight = weights[i];
            grid.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        grid.Columns[3].MinimumWidth = 96;
        grid.Columns[4].MinimumWidth = 96;
    }

    protected override void Dispose(bool disposing)
    {
        // Frees the linked token source when the form is disposed.
        if (disposing) closing.Dispose();
        base.Dispose(disposing);
    }
}
