/*
 * Builds a modal form that creates a team account when no user is given, or edits one, stacking
 * every control in a single column through Add. Local functions in the constructor share its
 * state: ShowRole enables the city list only for the operator profile, Busy locks the inputs
 * during a save, and Refuse shows a validation message and focuses the field. Saving checks the
 * fields, sends CreateUserAsync or EditUserAsync, and on success closes with OK so the caller
 * reloads; a lost or changed session closes without OK. The password box is cleared on close and
 * on dispose.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Drametor.Jp.Desktop;

/// <summary>
/// Creates a team account (no user given) or edits one: name, profile, whether it
/// may still sign in, and the cities of an operator. The whole layout is built
/// here, in the constructor, so the window can be drawn as soon as it is shown.
/// </summary>
public sealed class TeamUserDialog : Form
{
    private static readonly Color ErrorColor = Color.FromArgb(160, 30, 30);

    private readonly TableLayoutPanel layout;
    /// <summary>
    /// Labels created through Wrapped, which FitText rewraps when the layout resizes.
    /// </summary>
    private readonly List<Label> texts = [];
    /// <summary>
    /// Held as a field so Dispose can clear it; it is placed in the layout only when creating.
    /// </summary>
    private readonly TextBox password = Input("Senha inicial", 128);

    public TeamUserDialog(ApiClient api, CityOption[] cities, TeamUser? user, Action expired, CancellationToken token)
    {
        var creating = user is null;
        Text = (creating ? "Novo usuário" : "Editar usuário") + " · DRAMETOR";
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;
        var work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
        // The creation form is 40 px taller to fit the password row, and both sizes stay 24 px
        // inside the working area.
        Size = new Size(Math.Min(600, work.Width - 24), Math.Min(creating ? 760 : 720, work.Height - 24));
        MinimumSize = new Size(520, 600);
        StartPosition = FormStartPosition.CenterParent;
        ShowIcon = false;
        MinimizeBox = false; MaximizeBox = false;
        layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(24, 20, 24, 16) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        Add(ManagementUi.Heading(creating ? "Novo usuário" : $"Editar {user!.Username}"));
        Add(Wrapped(creating
            ? "O colaborador entra no app com este usuário e a senha inicial, e pode trocar a senha depois em Conta."
            : "Altere o nome, o perfil e as cidades, ou desative o acesso de quem não deve mais entrar."));

        Add(Caption("&Usuário"));
        var name = Input("Usuário", 80);
        name.Text = user?.Username ?? "";
        // When editing, the username is read-only and Tab skips it.
        name.ReadOnly = !creating;
        if (!creating) name.TabStop = false;
        Add(name);
        Add(Caption("&Nome de exibição"));
        var display = Input("Nome de exibição", 120);
        display.Text = user?.DisplayName ?? "";
        Add(display);

        password.UseSystemPasswordChar = true;
        if (creating)
        {
            Add(Caption("Senha &inicial"));
            // Two columns: the password box stretches, and the Mostrar box takes only its own
            // width.
            var row = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var show = new CheckBox { Text = "Mostrar", AccessibleName = "Mostrar senha inicial", AutoSize = true, Margin = new Padding(8, 2, 0, 0) };
            // Checking Mostrar turns off masking of the password.
            show.CheckedChanged += (_, _) => password.UseSystemPasswordChar = !show.Checked;
            row.Controls.Add(password, 0, 0);
            row.Controls.Add(show, 1, 0);
            Add(row);
        }

        Add(Caption("Perfil"));
        var operatorRole = new RadioButton { Text = "&Operador · recebe as cidades marcadas abaixo", AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
        var adminRole = new RadioButton { Text = "A&dministrador · todas as cidades e a gestão da equipe", AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
        var roles = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 8), AccessibleName = "Perfil" };
        roles.Controls.AddRange([operatorRole, adminRole]);
        Add(roles);
        (user?.IsAdmin == true ? adminRole : operatorRole).Checked = true;

        // Always created, since Busy and the edit request read it, but shown only when editing; a
        // new account starts enabled.
        var enabled = new CheckBox { Text = "Acesso a&tivo (desmarque para impedir a entrada)", AutoSize = true, Checked = user?.Enabled ?? true, Margin = new Padding(0, 0, 0, 8) };
        if (!creating) Add(enabled);

        Add(Caption("&Cidades do operador"));
        // Ordinal set of the user's city ids; a null list gives an empty set.
        var allowed = new HashSet<string>(user?.AllowedCityIds ?? [], StringComparer.Ordinal);
        var places = new CheckedListBox
        {
            CheckOnClick = true, IntegralHeight = false, Dock = DockStyle.Fill, MinimumSize = new Size(0, 90),
            Margin = new Padding(0, 0, 0, 4), AccessibleName = "Cidades do operador"
        };
        // A city starts checked only for a non-admin whose list holds its id, so an admin starts
        // with nothing checked.
        foreach (var city in cities ?? []) places.Items.Add(new ManagementUi.CityItem(city), !(user?.IsAdmin ?? false) && allowed.Contains(city.Id));
        // The city list takes all remaining height, with at least 90 px.
        Add(places, SizeType.Percent, 100);
        var placesHint = Wrapped("");
        placesHint.ForeColor = Color.FromArgb(66, 81, 70);
        Add(placesHint);

        var status = Wrapped("");
        status.AccessibleRole = AccessibleRole.Alert;
        status.ForeColor = ErrorColor;
        Add(status);
        var save = ManagementUi.Button(creating ? "C&riar usuário" : "&Salvar alterações", true);
        var cancel = ManagementUi.Button("Cancelar");
        cancel.DialogResult = DialogResult.Cancel;
        CancelButton = cancel;
        AcceptButton = save;
        Add(ManagementUi.Actions(save, cancel));
        Controls.Add(layout);

        // Runs on the operator button's change; picking admin also unchecks operator, so one
        // handler covers both buttons.
        void ShowRole()
        {
            places.Enabled = operatorRole.Checked;
            placesHint.Text = operatorRole.Checked
                ? "Marque ao menos uma cidade. O operador recebe alertas e vê o mapa só destas cidades."
                : "Administradores acessam todas as cidades; nenhuma precisa ser marcada.";
        }
        operatorRole.CheckedChanged += (_, _) => ShowRole();
        ShowRole();
        layout.SizeChanged += (_, _) => FitText();
        FitText();

        // Shared by Busy, FormClosing and the save handler through closure.
        var busy = false;
        void Busy(bool value)
        {
            busy = value;
            save.Enabled = cancel.Enabled = display.Enabled = operatorRole.Enabled = adminRole.Enabled = enabled.Enabled = !value;
            name.Enabled = password.Enabled = !value;
            // The city list comes back only for the operator profile, matching ShowRole.
            places.Enabled = !value && operatorRole.Checked;
            UseWaitCursor = value;
        }
        void Refuse(string message, Control field)
        {
            status.ForeColor = ErrorColor;
            status.Text = message;
            field.Focus();
        }
        // The window cannot close while a save is pending.
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        // The initial password is a secret: it does not stay in the closed window.
        FormClosed += (_, _) => password.Clear();
        save.Click += async (_, _) =>
        {
            if (busy) return;
            var username = name.Text.Trim();
            var shownName = display.Text.Trim();
            var role = adminRole.Checked ? "admin" : "operador";
            // An admin sends an empty city list whatever is checked.
            var ids = adminRole.Checked ? Array.Empty<string>() : places.CheckedItems.Cast<ManagementUi.CityItem>().Select(item => item.City.Id).ToArray();
            // Checks run in this order and stop at the first failure: username, display name,
            // password (creation only), then cities for an operator. The password is not trimmed.
            if (username.Length == 0) { Refuse("Informe o nome de usuário.", name); return; }
            if (shownName.Length == 0) { Refuse("Informe o nome de exibição.", display); return; }
            if (creating && password.Text.Length == 0) { Refuse("Informe a senha inicial.", password); return; }
            if (!adminRole.Checked && ids.Length == 0) { Refuse("Marque ao menos uma cidade para o operador.", places); return; }
            Busy(true);
            status.ForeColor = SystemColors.ControlText;
            status.Text = "Salvando…";
            try
            {
                if (creating) await api.CreateUserAsync(new CreateTeamUser(username, shownName, password.Text, role, ids), token);
                else await api.EditUserAsync(new EditTeamUser(user!.Username, shownName, role, enabled.Checked, ids), token);
                // busy is cleared before Close, because the FormClosing handler cancels any close
                // while it is set.
                busy = false; DialogResult = DialogResult.OK; Close();
            }
            catch (LoginRequiredException) { busy = false; expired(); Close(); }
            catch (SessionChangedException) { busy = false; Close(); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { busy = false; Close(); }
            catch (Exception error)
            {
                // Other failures keep the form open with the message, and the finally re-enables
                // the inputs.
                if (!IsDisposed) { status.ForeColor = ErrorColor; status.Text = ManagementUi.Message(error); }
            }
            finally { if (!IsDisposed && busy) Busy(false); }
        };
        // Focus starts on the username when creating and on the display name when editing, since
        // the username is then read-only.
        ActiveControl = creating ? name : display;
    }

    /// <summary>
    /// Each control's tab index equals its row, so Tab follows the layout from top to bottom.
    /// </summary>
    private void Add(Control control, SizeType size = SizeType.AutoSize, float height = 0)
    {
        layout.RowStyles.Add(new RowStyle(size, height));
        control.TabIndex = layout.RowCount;
        layout.Controls.Add(control, 0, layout.RowCount++);
    }

    private Label Wrapped(string text)
    {
        var label = ManagementUi.Text(text);
        texts.Add(label);
        return label;
    }

    private static Label Caption(string text) => new()
    {
        Text = text, AutoSize = true, Margin = new Padding(0, 4, 0, 4), Font = new Font("Segoe UI Semibold", 10F)
    };

    /// <summary>
    /// MaxLength limits typing: 80 characters for the username, 120 for the display name and 128
    /// for the password.
    /// </summary>
    private static TextBox Input(string name, int max) => new()
    {
        AccessibleName = name, MaxLength = max, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10)
    };

    protected override void Dispose(bool disposing)
    {
        // Clears the password again when the form is disposed, as well as when it closes.
        if (disposing) password.Clear();
        base.Dispose(disposing);
    }

    // Long texts wrap at the width the window gives them.
    private void FitText()
    {
        // With a 600 px client width and 48 px of padding, labels wrap at 548 px; the width never
        // drops below 200 px.
        var width = Math.Max(200, layout.ClientSize.Width - layout.Padding.Horizontal - 4);
        foreach (var label in texts) label.MaximumSize = new Size(width, 0);
    }
}
