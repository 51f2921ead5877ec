using System.Drawing;
using System.Windows.Forms;

namespace Drametor.Jp.Desktop;

/// <summary>
/// Changes the signed-in user's own password. The service ends the session on
/// success, so <c>changed</c> lets the main window ask for a new sign-in.
/// </summary>
public sealed class PasswordChangeDialog : Form
{
    private static readonly Color ErrorColor = Color.FromArgb(160, 30, 30);

    private readonly TableLayoutPanel layout;
    private readonly TextBox current = Secret("Senha atual");
    private readonly TextBox next = Secret("Nova senha");
    private readonly TextBox repeated = Secret("Repita a nova senha");

    public PasswordChangeDialog(ApiClient api, Action changed, Action expired, CancellationToken token)
    {
        Text = "Alterar minha senha · DRAMETOR";
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;
        Size = new Size(520, 560);
        MinimumSize = new Size(460, 520);
        StartPosition = FormStartPosition.CenterParent;
        ShowIcon = false;
        MinimizeBox = false; MaximizeBox = false;
        layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(24, 20, 24, 16), AutoScroll = true };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var intro = ManagementUi.Text("Depois da alteração você sai do app neste computador e entra novamente com a nova senha. Se a sua conta é vinculada à Central, a senha da Central também muda.");
        var status = ManagementUi.Text("");
        status.AccessibleRole = AccessibleRole.Alert;
        status.ForeColor = ErrorColor;
        var show = new CheckBox { Text = "&Mostrar senhas", AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        show.CheckedChanged += (_, _) => current.UseSystemPasswordChar = next.UseSystemPasswordChar = repeated.UseSystemPasswordChar = !show.Checked;
        var save = ManagementUi.Button("&Alterar senha", true);
        var cancel = ManagementUi.Button("Cancelar");
        cancel.DialogResult = DialogResult.Cancel;
        CancelButton = cancel;
        AcceptButton = save;
        Add(ManagementUi.Heading("Alterar minha senha"));
        Add(intro);
        Add(Caption("Senha &atual"));
        Add(current);
        Add(Caption("&Nova senha"));
        Add(next);
        Add(Caption("&Repita a nova senha"));
        Add(repeated);
        Add(show);
        Add(status);
        Add(ManagementUi.Actions(save, cancel));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowCount++;
        Controls.Add(layout);
        void FitText()
        {
            var width = Math.Max(200, layout.ClientSize.Width - layout.Padding.Horizontal - 4);
            intro.MaximumSize = status.MaximumSize = new Size(width, 0);
        }
        layout.SizeChanged += (_, _) => FitText();
        FitText();

        var busy = false;
        void Busy(bool value)
        {
            busy = value;
            save.Enabled = cancel.Enabled = current.Enabled = next.Enabled = repeated.Enabled = show.Enabled = !value;
            UseWaitCursor = value;
        }
        void Refuse(string message, TextBox field)
        {
            status.ForeColor = ErrorColor;
            status.Text = message;
            field.Focus();
            field.SelectAll();
        }
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        // Passwords are secrets: nothing of them stays in the window once it closes.
        FormClosed += (_, _) => Clear();
        save.Click += async (_, _) =>
        {
            if (busy) return;
            if (current.Text.Length == 0) { Refuse("Informe a sua senha atual.", current); return; }
            if (next.Text.Length == 0) { Refuse("Informe a nova senha.", next); return; }
            if (repeated.Text.Length == 0) { Refuse("Repita a nova senha.", repeated); return; }
            if (next.Text != repeated.Text) { Refuse("A repetição não é igual à nova senha. Digite-a novamente.", repeated); return; }
            if (next.Text == current.Text) { Refuse("A nova senha precisa ser diferente da atual.", next); return; }
            Busy(true);
            status.ForeColor = SystemColors.ControlText;
            status.Text = "Alterando a senha…";
            try
            {
                await api.ChangePasswordAsync(new PasswordChange(current.Text, next.Text), token);
                busy = false;
                DialogResult = DialogResult.OK;
                Close();
                changed();
            }
            catch (LoginRequiredException) { busy = false; expired(); Close(); }
            catch (SessionChangedException) { busy = false; Close(); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { busy = false; Close(); }
            catch (Exception error)
            {
                if (!IsDisposed) { status.ForeColor = ErrorColor; status.Text = ManagementUi.Message(error); }
            }
            finally { if (!IsDisposed && busy) Busy(false); }
        };
        ActiveControl = current;
    }

    private void Add(Control control)
    {
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.TabIndex = layout.RowCount;
        layout.Controls.Add(control, 0, layout.RowCount++);
    }

    private static Label Caption(string text) => new()
    {
        Text = text, AutoSize = true, Margin = new Padding(0, 4, 0, 4), Font = new Font("Segoe UI Semibold", 10F)
    };

    private static TextBox Secret(string name) => new()
    {
        AccessibleName = name, MaxLength = 128, UseSystemPasswordChar = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10)
    };

    private void Clear()
    {
        current.Clear();
        next.Clear();
        repeated.Clear();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Clear();
        base.Dispose(disposing);
    }
}
