using System.Drawing;
using System.Windows.Forms;

namespace Drametor.Jp.Desktop;

/// <summary>
/// The Notificações tab: the cities whose alerts reach this account and whether
/// recoveries (back online, normalizations) are sent too. The choice belongs to
/// the account on the server, so every account loads its own.
/// </summary>
public sealed class NotificationPreferencesPane : UserControl
{
    private static readonly Color ErrorColor = Color.FromArgb(160, 30, 30);
    private static readonly Color DoneColor = Color.FromArgb(31, 103, 58);

    private readonly ApiClient api;
    private readonly Action expired;
    private readonly CancellationToken token;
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
    private readonly Label status = ManagementUi.Text("");
    // A load or save in flight belongs to the account of its generation; a reset
    // starts a new generation and its answers are then discarded.
    private int generation;
    private bool loading, saving;

    public NotificationPreferencesPane(ApiClient api, Action expired, CancellationToken token)
    {
        (this.api, this.expired, this.token) = (api, expired, token);
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        status.AccessibleRole = AccessibleRole.Alert;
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

    /// <summary>True once the current account's cities and preferences were read.</summary>
    public bool Loaded { get; private set; }

    public async Task LoadAsync()
    {
        if (loading || saving || IsDisposed) return;
        var current = generation;
        loading = true;
        UpdateControls();
        Report("Carregando cidades…", SystemColors.ControlText);
        try
        {
            var options = await api.CitiesAsync(token);
            if (current != generation || IsDisposed) return;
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
        }
        catch (LoginRequiredException) { if (current == generation) expired(); }
        catch (SessionChangedException) { }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) { if (current == generation && !IsDisposed) Report(ManagementUi.Message(error), ErrorColor); }
        finally
        {
            if (current == generation)
            {
                loading = false;
                if (!IsDisposed) UpdateControls();
            }
        }
    }

    /// <summary>Forgets the previous account's choices so the next account loads its own.</summary>
    public void ResetAccount()
    {
        generation++;
        loading = saving = false;
        Loaded = false;
        if (IsDisposed) return;
        cities.Items.Clear();
        FitList();
        recoveries.Checked = false;
        Report("", SystemColors.ControlText);
        UpdateControls();
    }

    private async Task SaveAsync()
    {
        if (loading || saving || !Loaded) return;
        var current = generation;
        var ids = cities.CheckedItems.Cast<ManagementUi.CityItem>().Select(item => item.City.Id).ToArray();
        saving = true;
        UpdateControls();
        Report("Salvando…", SystemColors.ControlText);
        try
        {
            await api.SavePreferencesAsync(new PreferenceSelection(ids, recoveries.Checked), token);
            if (current != generation || IsDisposed) return;
            Report(ids.Length == 0
                ? "Notificações salvas. Nenhuma cidade marcada: você não receberá alertas de cidades."
                : "Notificações salvas. Os próximos alertas seguem esta escolha.", DoneColor);
        }
        catch (LoginRequiredException) { if (current == generation) expired(); }
        catch (SessionChangedException) { }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) { if (current == generation && !IsDisposed) Report(ManagementUi.Message(error), ErrorColor); }
        finally
        {
            if (current == generation)
            {
                saving = false;
                if (!IsDisposed) UpdateControls();
            }
        }
    }

    private void UpdateControls()
    {
        var idle = !loading && !saving;
        save.Enabled = idle && Loaded;
        reload.Enabled = idle;
        cities.Enabled = recoveries.Enabled = idle && Loaded;
        UseWaitCursor = !idle;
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

    private void Report(string text, Color color)
    {
        status.ForeColor = color;
        status.Text = text;
    }
}
