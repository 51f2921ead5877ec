using System.Drawing;
using System.Windows.Forms;

namespace Drametor.Jp.Desktop;

/// <summary>
/// The Notificações tab: the cities whose alerts reach this account and whether
/// recoveries (back online, normalizations) are sent too. The choice belongs to
/// the account on the server, so every account loads its own.
/// </summary>
public sealed class NotificationPreferencesPane : ManagementPane
{
    private readonly CheckedListBox cities = new()
    {
        CheckOnClick = true, IntegralHeight = false, Width = 460, Height = 160,
        Margin = new Padding(0, 0, 0, 12), AccessibleName = "Cidades cujos alertas você recebe"
    };
    private readonly CheckBox recoveries = new()
    {
        Text = "Receber também os retornos (volta online e normalizações)", AutoSize = true, Margin = new Padding(0, 0, 0, 4)
    };
    private readonly Button save = ManagementUi.Button("&Salvar notificações", true);
    private readonly Button reload = ManagementUi.Button("A&tualizar");

    public NotificationPreferencesPane(ApiClient api, Action expired, CancellationToken token) : base(api, expired, token)
    {
        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(24)
        };
        layout.Controls.Add(ManagementUi.Heading("Minhas notificações"));
        layout.Controls.Add(ManagementUi.Text("Marque as cidades de que você quer receber alertas neste aplicativo. A escolha vale para a sua conta; os critérios gerais de alerta são definidos pelo administrador."));
        var title = ManagementUi.Text("Cidades");
        title.Font = new Font("Segoe UI Semibold", 11F);
        title.Margin = new Padding(0, 4, 0, 6);
        layout.Controls.Add(title);
        layout.Controls.Add(cities);
        layout.Controls.Add(recoveries);
        layout.Controls.Add(ManagementUi.Actions(save, reload));
        layout.Controls.Add(status);
        Controls.Add(layout);
        save.Click += async (_, _) => await SaveAsync();
        reload.Click += async (_, _) => await LoadAsync();
        cities.ItemCheck += (_, _) => ClearConfirmation();
        recoveries.CheckedChanged += (_, _) => ClearConfirmation();
        UpdateControls();
    }

    public Task LoadAsync() => RunAsync("Carregando cidades…", async current =>
    {
        var options = await api.CitiesAsync(token);
        if (!current()) return;
        cities.BeginUpdate();
        try
        {
            cities.Items.Clear();
            foreach (var city in options!.Cities ?? [])
                cities.Items.Add(new ManagementUi.CityItem(city), options.Preferences?.CitiesSinceUtc?.ContainsKey(city.Id) == true);
        }
        finally { cities.EndUpdate(); }
        FitList();
        recoveries.Checked = options.Preferences?.SendRecoveries == true;
        Loaded = true;
        Report(cities.Items.Count == 0 ? "Nenhuma cidade está disponível para a sua conta." : "", SystemColors.ControlText);
    });

    public override void ResetAccount()
    {
        base.ResetAccount();
        if (IsDisposed) return;
        cities.Items.Clear();
        FitList();
        recoveries.Checked = false;
    }

    private async Task SaveAsync()
    {
        if (!Loaded) return;
        var ids = cities.CheckedItems.Cast<ManagementUi.CityItem>().Select(item => item.City.Id).ToArray();
        await RunAsync("Salvando…", async current =>
        {
            await api.SavePreferencesAsync(new PreferenceSelection(ids, recoveries.Checked), token);
            if (!current()) return;
            Report(ids.Length == 0
                ? "Notificações salvas. Nenhuma cidade marcada: você não receberá alertas de cidades."
                : "Notificações salvas. Os próximos alertas seguem esta escolha.", DoneColor);
        });
    }

    protected override void UpdateControls()
    {
        save.Enabled = !busy && Loaded;
        reload.Enabled = !busy;
        cities.Enabled = recoveries.Enabled = !busy && Loaded;
        UseWaitCursor = busy;
    }

    // Show every city up to twelve; a longer list scrolls inside the box.
    private void FitList()
    {
        var rows = Math.Clamp(cities.Items.Count, 4, 12);
        cities.Height = rows * cities.ItemHeight + 8;
    }

    private void ClearConfirmation()
    {
        if (status.ForeColor == DoneColor) Report("", SystemColors.ControlText);
    }
}
