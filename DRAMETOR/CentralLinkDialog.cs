/*
 * Shows and changes the link between an app account and a central account, either for the
 * signed-in user (target null) or for a named collaborator that an administrator prepares. When
 * the form is shown, it fits the window to the screen and calls LoadAsync, which fetches the link
 * status; PresentState then rewrites headings, help text and button visibility from status.State.
 * Both action buttons go through SaveAsync, which checks the inputs and posts to one of four paths
 * with the loaded revision. For the user's own account it then closes with NextUsername set; for a
 * collaborator it reloads. The busy flag, set through Busy, locks input and blocks closing while a
 * request runs, and an expired login calls the expired callback and closes.
 */
namespace Drametor.Jp.Desktop;

internal sealed class CentralLinkDialog : Form
{
    private readonly ApiClient api;
    /// <summary>
    /// Null means the signed-in user's own link. Otherwise it holds the collaborator's username,
    /// matched against the entries returned by CentralLinksAsync.
    /// </summary>
    private readonly string? target;
    /// <summary>
    /// Invoked when a request throws LoginRequiredException, just before the dialog closes itself.
    /// </summary>
    private readonly Action expired;
    private readonly CancellationToken token;
    /// <summary>
    /// Stays null until a load succeeds. Busy keeps every input disabled and SaveAsync returns
    /// early while it is null.
    /// </summary>
    private ApiClient.CentralLinkStatus? status;
    /// <summary>
    /// busy makes FormClosing cancel and stops re-entrant saves. sizing stops FitText from
    /// re-entering when resizing labels raises root's SizeChanged again.
    /// </summary>
    private bool busy, sizing;
    /// <summary>
    /// Set only after a successful save on the user's own account, just before the dialog closes
    /// with DialogResult.OK.
    /// </summary>
    public string? NextUsername { get; private set; }
    private readonly TextBox centralUsername = Input("centralUsername", "Usuário da Central", 80), centralPassword = Input("centralPassword", "Senha da Central", 128, true), appPassword = Input("appPassword", "Senha do app antes do vínculo", 128, true);
    private readonly Label heading = TextLabel("Vincular minha conta", true), state = TextLabel("Consultando situação…"), result = TextLabel(""), centralHeading = TextLabel("1. Sua conta na Central", true), centralHelp = TextLabel("Use os mesmos dados com que você entra na Central DRAMETOR da Zalrivex."), currentHeading = TextLabel("2. Confirme com a senha do app", true), currentLabel = TextLabel("Senha do app antes do vínculo"), currentHelp = TextLabel(""), nextStep = TextLabel("");
    private readonly Button save = ActionButton("Vincular e entrar novamente", "confirmLink", true), remove = ActionButton("Desvincular conta", "removeLink"), cancel = ActionButton("Fechar", "closeLink");
    private readonly LinkLabel refresh = new() { Name = "refreshLink", Text = "Atualizar situação", AutoSize = true, TabStop = true, Margin = new(0, 6, 0, 0) };
    private readonly TableLayoutPanel centralCredentials = Section("centralCredentials");
    private readonly TableLayoutPanel appConfirmation = Section("appConfirmation");
    private readonly TableLayoutPanel centralPasswordRow = Section("centralPasswordRow", false);
    private readonly ErrorProvider errors = new() { BlinkStyle = ErrorBlinkStyle.NeverBlink };
    /// <summary>
    /// Filled by PasswordInput so that Busy can enable or disable each show-password box together
    /// with the fields.
    /// </summary>
    private readonly List<CheckBox> passwordToggles = [];
    public CentralLinkDialog(ApiClient api, string? target, Action expired, CancellationToken token)
    {
        (this.api, this.target, this.expired, this.token) = (api, target, expired, token);
        Text = "Vínculo com a Central"; Name = "centralLinkDialog"; Font = new("Segoe UI", 10); BackColor = Color.White;
        StartPosition = FormStartPosition.CenterParent; Size = new(680, 840); MinimumSize = new(576, 640);
        AutoScaleMode = AutoScaleMode.Dpi; ShowIcon = false; MinimizeBox = MaximizeBox = false;
        errors.ContainerControl = this;
        state.Name = "linkStatus";
        state.Font = new(Font, FontStyle.Bold);
        // Announced separately from the non-modal resolution result.
        result.Name = "linkFeedback";
        result.AccessibleRole = AccessibleRole.Alert;
        result.Visible = false;
        heading.Font = new("Segoe UI Semibold", 19); heading.Margin = new(0, 0, 0, 8);
        // Provisional text only; PresentState replaces it once a status has loaded.
        heading.Text = target is null ? "Vincular minha conta" : "Preparar vínculo do colaborador";
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        // The fixed header and action bar stay visible. Only long explanatory
        // text and credential rows may need the middle region's scrollbar.
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.AutoSize));
        var header = Section("linkHeader", false);
        header.Padding = new(24, 16, 24, 8);
        Add(header, heading);
        Add(header, TextLabel(target is null ? "Entre no app e na Central com o mesmo usuário e senha." : "Escolha o usuário da Central. O colaborador confirmará o vínculo na própria conta."));
        Add(header, state);
        root.Controls.Add(header, 0, 0);
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(24, 4, 24, 4), TabStop = false };
        var body = Section("linkBody", false);
        // Docked to the top rather than filling, so the autosized body keeps its full height and
        // the AutoScroll panel can scroll it.
        body.Dock = DockStyle.Top;
        Add(centralCredentials, centralHeading); Add(centralCredentials, centralHelp);
        Add(centralCredentials, TextLabel("Usuário da Central"));
        Add(centralCredentials, centralUsername);
        Add(centralPasswordRow, TextLabel("Senha da Central"));
        Add(centralPasswordRow, PasswordInput(centralPassword, "Mostrar senha da Central"));
        Add(centralCredentials, centralPasswordRow);
        Add(appConfirmation, currentHeading); Add(appConfirmation, currentHelp);
        Add(appConfirmation, currentLabel);
        Add(appConfirmation, PasswordInput(appPassword, "Mostrar senha do app"));
        Add(body, centralCredentials);
        Add(body, appConfirmation);
        Add(body, TextLabel("A Central separada de ValreRa ainda não participa deste vínculo."));
        scroll.Controls.Add(body);
        root.Controls.Add(scroll, 0, 1);
        var footer = Section("linkFooter", false);
        footer.Padding = new(24, 12, 24, 20);
        Add(footer, nextStep); Add(footer, result);
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new(0) };
        actions.Controls.AddRange([save, remove, cancel]);
        Add(footer, actions);
        var refreshRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new(0, 2, 0, 0) };
        refreshRow.Controls.Add(refresh);
        Add(footer, refreshRow);
        root.Controls.Add(footer, 0, 2);
        Controls.Add(root);
        cancel.DialogResult = DialogResult.Cancel;
        // Escape closes through cancel. Enter saves until PresentState clears AcceptButton for a
        // linked account.
        CancelButton = cancel; AcceptButton = save;
        save.Click += async (_, _) => await SaveAsync(false);
        // Removal shares SaveAsync; the flag selects the remove path and skips the central checks.
        remove.Click += async (_, _) => await SaveAsync(true);
        refresh.LinkClicked += async (_, _) => await LoadAsync();
        Shown += async (_, _) =>
        {
            // Caps the window at the working area minus 24 px. For example, a 1366x728 area gives
            // a maximum of 1342x704, so the default 680x840 shrinks to 680x704.
            var work = Screen.FromControl(this).WorkingArea;
            MaximumSize = new(work.Width - 24, work.Height - 24);
            Size = new(Math.Min(Width, MaximumSize.Width), Math.Min(Height, MaximumSize.Height));
            FitText(root);
            await LoadAsync();
        };
        root.SizeChanged += (_, _) => FitText(root);
        // Every path that closes during a request clears busy first; otherwise this handler would
        // cancel its own Close.
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        // Passwords are secrets, not collaborator data. Remove them from the
        // control container as soon as the window goes away.
        FormClosed += (_, _) => { appPassword.Clear(); centralPassword.Clear(); };
        foreach (var field in new[] { centralUsername, centralPassword, appPassword })
            field.TextChanged += (_, _) => { errors.SetError(field, ""); field.AccessibleDescription = ""; };
        // Everything starts disabled until the first LoadAsync finishes.
        Busy(true);
    }
    static TextBox Input(string id, string label, int max, bool password = false) => new()
    { Name = id, AccessibleName = label, MaxLength = max, UseSystemPasswordChar = password, Dock = DockStyle.Fill, Margin = new(0, 0, 20, 8), MinimumSize = new(100, 30) };
    static Label TextLabel(string text, bool title = false) => new()
    { Text = text, AutoSize = true, Dock = DockStyle.Fill, Margin = new(0, 0, 0, 8), Font = new(title ? "Segoe UI Semibold" : "Segoe UI", title ? 11 : 10) };
    /// <summary>
    /// A card section gets 16 px padding, a bottom gap and a tinted background. A plain section
    /// only stacks its children in one full-width column.
    /// </summary>
    static TableLayoutPanel Section(string id, bool card = true)
    {
        var section = new TableLayoutPanel
        {
            Name = id,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Margin = new(0, 0, 0, card ? 16 : 0),
            Padding = card ? new(16) : new(0),
            BackColor = card ? Color.FromArgb(245, 248, 245) : Color.Transparent
        };
        section.ColumnStyles.Add(new(SizeType.Percent, 100));
        return section;
    }
    static void Add(TableLayoutPanel panel, Control control)
    {
        // The old RowCount becomes the new row index, so the first control in an empty panel lands
        // in row 0. Its tab order follows the visual order.
        var row = panel.RowCount++;
        panel.RowStyles.Add(new(SizeType.AutoSize));
        control.TabIndex = row; panel.Controls.Add(control, 0, row);
    }
    static Button ActionButton(string text, string id, bool primary = false) => new()
    { Name = id, Text = text, AutoSize = true, MinimumSize = new(100, 44), Padding = new(12, 4, 12, 4), Margin = new(0, 0, 10, 0), BackColor = primary ? Color.FromArgb(31, 103, 58) : SystemColors.Control, ForeColor = primary ? Color.White : SystemColors.ControlText, UseVisualStyleBackColor = !primary };
    /// <summary>
    /// Puts the field in a stretching first column and a "Mostrar" box in an autosized second
    /// column. Checking the box unmasks the field.
    /// </summary>
    Control PasswordInput(TextBox field, string label)
    {
        var row = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = new(0, 0, 0, 4) };
        row.ColumnStyles.Add(new(SizeType.Percent, 100));
        row.ColumnStyles.Add(new(SizeType.AutoSize));
        var show = new CheckBox { Text = "Mostrar", AccessibleName = label, AutoSize = true, Margin = new(4, 4, 0, 4) };
        show.CheckedChanged += (_, _) => field.UseSystemPasswordChar = !show.Checked;
        passwordToggles.Add(show);
        row.Controls.Add(field, 0, 0); row.Controls.Add(show, 1, 0);
        return row;
    }
    void FitText(Control root)
    {
        static void Fit(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                // The width is capped at the parent's client width minus its padding and 6 px,
                // never below 180; a height of 0 leaves height open so labels wrap. For example, a
                // 600 px card with 16 px padding gives 600 - 32 - 6 = 562.
                if (child is Label label) label.MaximumSize = new(Math.Max(180, parent.ClientSize.Width - parent.Padding.Horizontal - 6), 0);
                // Recurses into every descendant, including labels nested in sections and rows.
                Fit(child);
            }
        }
        if (sizing) return;
        sizing = true;
        try { Fit(root); } finally { sizing = false; }
    }
    void Busy(bool value)
    {
        busy = value;
        // Fields and actions work only when the dialog is idle and a status exists.
        save.Enabled = remove.Enabled = appPassword.Enabled = centralPassword.Enabled = !value && status is not null;
        refresh.Enabled = cancel.Enabled = !value;
        centralUsername.Enabled = !value && status is not null;
        // Independent of busy: the username is fixed once linked, and for the user's own pending
        // link, where it was prepared by an administrator.
        centralUsername.ReadOnly = status?.State == "linked" || (target is null && status?.State == "pending");
        foreach (var toggle in passwordToggles) toggle.Enabled = !value && status is not null;
        UseWaitCursor = value;
    }
    void PresentState()
    {
        if (status is null) return;
        // Any state other than "linked" or "pending" is shown as not linked.
        var linked = status.State == "linked"; var pending = status.State == "pending";
        state.Text = linked ? $"Vinculado à Central: {status.CentralUsername}" : pending ? "Aguardando confirmação do vínculo" : "Sua conta ainda não está vinculada";
        state.ForeColor = linked ? Color.FromArgb(31, 103, 58) : SystemColors.ControlText;
        centralUsername.Text = status.CentralUsername ?? "";
        // Only an unlinked own account enters a central password. Administrators never supply the
        // collaborator's password.
        centralPasswordRow.Visible = target is null && !linked;
        centralHeading.Text = target is not null ? (linked ? "Conta vinculada do colaborador" : "1. Conta do colaborador na Central") : (linked ? "Sua conta na Central" : "1. Sua conta na Central");
        centralHelp.Text = target is null ? (linked ? "Use este usuário e a senha da Central para entrar no app." : pending ? "Este usuário foi preparado pelo administrador. Confirme abaixo a senha desta conta da Central." : "Use os mesmos dados com que você entra na Central DRAMETOR da Zalrivex.") : "Informe o usuário da Central do colaborador. Ele confirmará a própria senha ao entrar na conta dele no app.";
        currentHeading.Text = linked ? "Desvincular esta conta (opcional)" : (target is null ? "2. Confirme com a senha do app" : "2. Autorize como administrador");
        currentLabel.Text = target is null ? "Senha do app antes do vínculo" : "Sua senha atual de administrador";
        appPassword.AccessibleName = currentLabel.Text;
        currentHelp.Text = target is not null ? "Use sua senha de entrada no app. Se a sua conta é vinculada, use sua senha da Central. Não informe a senha do colaborador." : (linked ? "Para voltar ao login anterior do app, informe a senha que você usava nele antes de vincular." : $"Conta do app: {status.Username}. Digite a senha que você usava para entrar no app. Ela pode ser diferente da senha da Central.");
        nextStep.Text = linked ? (target is null ? "O vínculo está ativo. Alterar minha senha, na aba Conta, muda a senha da Central e mantém este vínculo." : "O vínculo do colaborador está ativo. Para removê-lo, confirme sua própria senha de administrador.") : (target is null ? "Ao vincular, você sairá do app. Depois, entre com o usuário e a senha da Central. Suas cidades e permissões serão mantidas." : "Preparar o vínculo não o ativa: o colaborador ainda precisa confirmar as próprias credenciais em Conta → Vínculo com a Central.");
        // The remove button shows for every state except "none", which includes pending links.
        save.Visible = !linked; remove.Visible = status.State != "none";
        save.Text = target is null ? "Vincular e entrar novamente" : "Preparar vínculo";
        // Cleared while linked because save is hidden, so Enter cannot reach it.
        AcceptButton = linked ? null : save;
        heading.Text = target is not null ? $"Vínculo de {status.Username}" : (linked ? "Conta vinculada à Central" : "Vincular minha conta");
        // Controls[0] is root, the only control the constructor adds to the form.
        FitText(Controls[0]);
    }
    async Task<bool> LoadAsync()
    {
        // Clearing status first keeps inputs disabled while the load runs. It also keeps them
        // disabled if the load fails.
        Busy(true); errors.Clear(); result.Text = ""; result.Visible = false; status = null;
        try
        {
            status = target is null
                ? await api.CentralLinkAsync(token)
                : (await api.CentralLinksAsync(token)).Single(x => x.Username == target);
            PresentState();
            return true;
        }
        catch (LoginRequiredException) { expired(); busy = false; Close(); return false; }
        catch (Exception error)
        {
            state.Text = "Situação não confirmada. Atualize para tentar novamente.";
            Feedback(ManagementUi.Message(error), null);
            return false;
        }
        finally { if (!IsDisposed) { Busy(false); refresh.Enabled = true; } }
    }
    /// <summary>
    /// Always shows the message in red. With a field it also sets the error icon and an accessible
    /// description, then focuses the field and selects its text.
    /// </summary>
    void Feedback(string message, TextBox? field = null)
    {
        result.ForeColor = Color.FromArgb(160, 30, 30); result.Text = message; result.Visible = true;
        if (field is not null)
        {
            errors.SetError(field, message);
            // ErrorProvider uses its help window, which is unreliable under the
            // keyboard/screen-reader harness; a described input is stable for MSAA.
            field.AccessibleDescription = message;
            field.Focus(); field.SelectAll();
        }
        FitText(Controls[0]);
    }
    async Task SaveAsync(bool deleting)
    {
        // Also guards the Enter key through AcceptButton while a request is running or no status
        // has loaded.
        if (busy || status is null) return;
        errors.Clear();
        // Checks run in on-screen order and stop at the first failure. Removal needs only the app
        // password.
        if (!deleting && centralUsername.Text.Trim().Length == 0) { Feedback("Informe seu usuário da Central.", centralUsername); return; }
        if (!deleting && target is null && centralPassword.Text.Length == 0) { Feedback("Informe a senha desta conta da Central.", centralPassword); return; }
        if (appPassword.Text.Length == 0) { Feedback(target is null ? "Informe a senha que você usava para entrar no app antes do vínculo." : "Informe sua senha atual de administrador.", appPassword); return; }
        // Asks for confirmation only after the inputs pass, and only for removal.
        if (deleting && MessageBox.Show(this, "A conta voltará a usar o usuário e a senha anteriores do app. Você precisará entrar novamente nos aparelhos. Suas cidades e permissões serão mantidas.", "Desvincular conta?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        Busy(true); result.ForeColor = SystemColors.ControlText; result.Text = deleting ? "Desvinculando…" : "Confirmando os dados…"; result.Visible = true;
        try
        {
            // The own account uses "link" or "link/remove"; a collaborator uses "links/prepare" or
            // "links/remove". The revision from the last load goes along with the credentials.
            await api.UpdateCentralLinkAsync(target is null ? (deleting ? "link/remove" : "link") : (deleting ? "links/remove" : "links/prepare"), new(
                target, appPassword.Text, centralUsername.Text.Trim(), centralPassword.Text, status.Revision), token);
            appPassword.Clear(); centralPassword.Clear();
            // For the user's own account, unlinking returns the old app username and linking
            // returns the trimmed central username.
            if (target is null) { NextUsername = deleting ? status.Username : centralUsername.Text.Trim(); busy = false; DialogResult = DialogResult.OK; Close(); return; }
            // For a collaborator, the status is reloaded. If the reload fails and the form still
            // exists, this message replaces the reload's own error.
            if (!await LoadAsync()) { if (!IsDisposed) Feedback("A solicitação foi enviada, mas a situação não pôde ser atualizada. Clique em Atualizar situação antes de continuar.", null); return; }
            result.ForeColor = Color.FromArgb(31, 103, 58);
            result.Text = deleting ? "Vínculo removido. Cidades e permissões mantidas." : "Preparado. O colaborador precisa confirmar o vínculo na própria conta.";
            result.Visible = true;
        }
        catch (LoginRequiredException) { expired(); busy = false; Close(); }
        catch (Exception error)
        {
            Busy(false);
            var message = ManagementUi.Message(error);
            // Leaving a stale "preparing" message beside visible credential
            // fields makes the correction ambiguous. Return focus with the
            // failure status so retry begins in the correct secret field.
            if (target is null && message == "Confira a senha atual do app.") Feedback("A senha do app não foi confirmada. Use a senha com que você entrava no app antes do vínculo.", appPassword);
            else if (target is null && message == "Não foi possível confirmar o usuário e a senha da Central.") Feedback("Confira o usuário e a senha da Central nos campos da primeira etapa.", centralPassword);
            else Feedback(message, null);
        }
        finally { if (!IsDisposed) Busy(false); }
    }
    protected override void Dispose(bool disposing)
    {
        // Clears both password boxes again here, as well as on FormClosed.
        if (disposing) { appPassword.Clear(); centralPassword.Clear(); errors.Dispose(); }
        base.Dispose(disposing);
    }
}
