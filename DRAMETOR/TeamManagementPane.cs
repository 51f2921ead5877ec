/*
 * Lists the team's accounts in a grid and opens modal dialogs to create or edit a user, edit a
 * user's link with the Central, or edit the team-wide criteria. ReloadAsync runs through the base
 * RunAsync: it fetches the users, then the city catalog, and Fill shows the accounts with city
 * names taken from that catalog. OpenAsync marks the pane busy while a dialog is open and reloads
 * when the dialog returns OK. Generation is read before each await and compared afterwards, so
 * work begun before a change of Generation leaves the pane alone.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Drametor.Jp.Desktop;

/// <summary>
/// The Usuários tab (administrators): the team's accounts, their profile and
/// cities, the collaborators' link with the Central and the team-wide alert criteria.
/// </summary>
public sealed class TeamManagementPane : ManagementPane
{
    private readonly DataGridView grid = ManagementUi.Grid("Usuário", "Nome", "Perfil", "Ativo", "Cidades");
    private readonly Button create = ManagementUi.Button("&Novo usuário", true);
    private readonly Button edit = ManagementUi.Button("&Editar");
    private readonly Button link = ManagementUi.Button("&Vínculo com a Central");
    private readonly Button criteria = ManagementUi.Button("&Critérios gerais de alerta");
    private readonly Button reload = ManagementUi.Button("A&tualizar");
    /// <summary>
    /// The catalog from the last load; it is handed to TeamUserDialog and used to turn city ids
    /// into names.
    /// </summary>
    private CityOption[] cities = [];
    /// <summary>
    /// Keeps the wait cursor off while a modal dialog is open, even though busy is set.
    /// </summary>
    private bool dialogOpen;

    public TeamManagementPane(ApiClient api, Action expired, CancellationToken token) : base(api, expired, token)
    {
        status.Margin = new Padding(0, 8, 0, 0);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(24) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        void Row(Control control, SizeType size = SizeType.AutoSize, float height = 0)
        {
            layout.RowStyles.Add(new RowStyle(size, height));
            layout.Controls.Add(control, 0, layout.RowCount++);
        }
        Row(ManagementUi.Heading("Usuários da equipe"));
        Row(ManagementUi.Text("Cadastre os colaboradores, defina o perfil e as cidades de cada um e desative quem não deve mais entrar. Operadores recebem apenas as cidades marcadas; administradores veem todas."));
        Row(ManagementUi.Actions(create, edit, link, criteria, reload));
        Row(grid, SizeType.Percent, 100);
        Row(status);
        Controls.Add(layout);
        grid.MinimumSize = new Size(0, 160);
        // The weights add up to 100, with Cidades the widest column.
        float[] weights = [18, 24, 14, 8, 36];
        for (var i = 0; i < weights.Length; i++) grid.Columns[i].FillWeight = weights[i];
        grid.Columns[3].MinimumWidth = 60;
        foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        // A null user opens the dialog in creation mode. The factory runs only inside OpenAsync,
        // after its checks.
        create.Click += async (_, _) => await OpenAsync(() => new TeamUserDialog(api, cities, null, expired, token), "Usuário criado.");
        edit.Click += async (_, _) => await EditAsync();
        grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await EditAsync(); };
        link.Click += async (_, _) =>
        {
            if (Selected is not { } user) { Report("Selecione um usuário na lista.", ErrorColor); return; }
            // No done text, so an accepted link dialog reloads without a success message.
            await OpenAsync(() => new CentralLinkDialog(api, user.Username, expired, token), null);
        };
        criteria.Click += async (_, _) => await OpenCriteriaAsync();
        reload.Click += async (_, _) => await LoadAsync();
        grid.SelectionChanged += (_, _) => UpdateControls();
        UpdateControls();
    }

    public Task LoadAsync() => ReloadAsync(null);

    public override void ResetAccount()
    {
        base.ResetAccount();
        // Clears the dialog flag, the catalog and the rows so nothing from the previous account
        // stays on screen.
        dialogOpen = false;
        cities = [];
        if (!IsDisposed) grid.Rows.Clear();
    }

    private TeamUser? Selected => grid.SelectedRows.Count == 1 ? grid.SelectedRows[0].Tag as TeamUser : null;

    private Task ReloadAsync(string? done) => RunAsync("Carregando usuários…", async current =>
    {
        // Users and cities are fetched one after the other; after each await, current() is checked
        // and the lambda stops when it returns false, so nothing is shown from an outdated
        // request.
        var users = await api.UsersAsync(token);
        if (!current()) return;
        var catalog = await api.CitiesAsync(token);
        if (!current()) return;
        // Assumes a catalog came back; a missing city list becomes empty.
        cities = catalog!.Cities ?? [];
        Fill(users ?? []);
        Loaded = true;
        // A done message shows in green; otherwise the status is cleared, or says no users exist
        // when the grid is empty.
        Report(done ?? (grid.Rows.Count == 0 ? "Nenhum usuário cadastrado." : ""), done is null ? SystemColors.ControlText : DoneColor);
    });

    private void Fill(TeamUser[] users)
    {
        var selected = Selected?.Username;
        // Ordinal map from city id to name; a repeated id keeps the last name.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var city in cities) names[city.Id] = city.Name;
        grid.Rows.Clear();
        foreach (var user in users)
        {
            // An admin or a null list shows "Todas", an empty list "Nenhuma", and otherwise names
            // joined by commas. An id missing from the catalog appears as the raw id, so [c1, c9]
            // with only c1 known shows "Name1, c9".
            var places = user.IsAdmin || user.AllowedCityIds is null ? "Todas"
                : user.AllowedCityIds.Length == 0 ? "Nenhuma"
                : string.Join(", ", user.AllowedCityIds.Select(id => names.TryGetValue(id, out var name) ? name : id));
            var index = grid.Rows.Add(user.Username, user.DisplayName, user.IsAdmin ? "Administrador" : "Operador", user.Enabled ? "Sim" : "Não", places);
            var row = grid.Rows[index];
            row.Tag = user;
            row.Cells[4].ToolTipText = places;
            // Disabled accounts are greyed out.
            if (!user.Enabled) row.DefaultCellStyle.ForeColor = SystemColors.GrayText;
        }
        // Keep the row that was selected; otherwise start on the first one.
        grid.ClearSelection();
        // Restores the selection by Username, falling back to the first row.
        var keep = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => (row.Tag as TeamUser)?.Username == selected)
            ?? (grid.Rows.Count > 0 ? grid.Rows[0] : null);
        if (keep is not null)
        {
            grid.CurrentCell = keep.Cells[0];
            keep.Selected = true;
        }
    }

    private async Task EditAsync()
    {
        if (Selected is not { } user) { Report("Selecione um usuário na lista.", ErrorColor); return; }
        await OpenAsync(() => new TeamUserDialog(api, cities, user, expired, token), "Alterações salvas.");
    }

    private async Task OpenCriteriaAsync()
    {
        // Generation is read before the query and checked again before the dialog opens.
        var current = Generation;
        MonitorConfiguration? settings = null;
        await RunAsync("Consultando os critérios atuais…", async valid =>
        {
            // Reports only while valid() still holds; a missing snapshot or a snapshot without
            // settings gives the error message.
            settings = (await api.SnapshotAsync(token))?.Settings;
            if (!valid()) return;
            if (settings is null) Report("Os critérios atuais não puderam ser lidos. Tente novamente.", ErrorColor);
            else Report("", SystemColors.ControlText);
        });
        // The dialog opens only when settings were read, Generation is unchanged and the pane
        // still exists.
        if (settings is null || current != Generation || IsDisposed) return;
        await OpenAsync(() => new MonitorConfigurationDialog(api, settings, expired, token), "Critérios gerais salvos.");
    }

    /// <summary>Shows a dialog over this window; an accepted dialog reloads the team.</summary>
    private async Task OpenAsync(Func<Form> open, string? done)
    {
        // Ignored while busy or before the first successful load.
        if (busy || !Loaded) return;
        var current = Generation;
        busy = dialogOpen = true;
        UpdateControls();
        DialogResult result;
        try
        {
            // ShowDialog blocks until the dialog closes, with this pane's form as owner; the using
            // disposes the dialog afterwards.
            using var dialog = open();
            result = dialog.ShowDialog(FindForm());
        }
        finally
        {
            // Flags are cleared only for the same generation; after a change, the pane was already
            // reset.
            if (current == Generation)
            {
                busy = dialogOpen = false;
                if (!IsDisposed) UpdateControls();
            }
        }
        // A dialog that found the session expired has already reset this pane.
        if (current != Generation || IsDisposed) return;
        // Only an accepted dialog reloads; a cancelled one leaves the grid as it is.
        if (result == DialogResult.OK) await ReloadAsync(done);
    }

    protected override void UpdateControls()
    {
        // Create and criteria need an idle, loaded pane; edit and link also need a selected user.
        var ready = !busy && Loaded;
        create.Enabled = criteria.Enabled = ready;
        edit.Enabled = link.Enabled = ready && Selected is not null;
        // Atualizar needs only an idle pane, so it works even when the first load failed.
        reload.Enabled = !busy;
        UseWaitCursor = busy && !dialogOpen;
    }
}
