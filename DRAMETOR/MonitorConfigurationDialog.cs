/*
 * Edits team-wide monitoring criteria in a modal form: five check boxes and two numeric fields
 * start from an existing MonitorConfiguration, and Save sends a new configuration built from those
 * controls through ApiClient.SaveMonitorAsync. A local busy flag is shared by the save handler and
 * the FormClosing handler, so the form cannot be closed while a save is pending.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Drametor.Jp.Desktop;

public sealed class MonitorConfigurationDialog : Form
{
    /// <summary>
    /// Toggle adds its check box here, so this must be assigned before the first Toggle call.
    /// </summary>
    private readonly FlowLayoutPanel layout;

    public MonitorConfigurationDialog(ApiClient api, MonitorConfiguration configuration, Action expired, CancellationToken token)
    {
        Text = "Critérios gerais de alerta · DRAMETOR";
        Font = new Font("Segoe UI", 10F);
        Size = new Size(650, 560);
        MinimumSize = new Size(600, 540);
        StartPosition = FormStartPosition.CenterParent;
        ShowIcon = false;
        MinimizeBox = false; MaximizeBox = false;
        layout = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(24) };
        layout.Controls.Add(ManagementUi.Heading("Critérios de toda a equipe"));
        layout.Controls.Add(ManagementUi.Text("Estas opções valem para todas as contas. Cada colaborador escolhe suas cidades e o recebimento de retornos em Notificações."));
        var controllers = Toggle("Comunicação dos controladores", configuration.AlertControllers);
        var cameras = Toggle("Comunicação e falhas de câmeras", configuration.AlertCameras);
        var faults = Toggle("Falhas dos controladores", configuration.AlertFaults);
        var doors = Toggle("Porta aberta", configuration.AlertDoors);
        var recoveries = Toggle("Permitir retorno online e normalizações", configuration.SendRecoveries);
        layout.Controls.Add(ManagementUi.Text("Intervalo de consulta, em segundos (30 a 300)"));
        // The stored value is clamped first because NumericUpDown rejects a Value outside
        // Minimum..Maximum; for example, a stored PollSeconds of 10 shows as 30 and is saved as 30
        // if left unchanged.
        var interval = new NumericUpDown { Minimum = 30, Maximum = 300, Value = Math.Clamp(configuration.PollSeconds, 30, 300), Width = 140, AccessibleName = "Intervalo de consulta em segundos" };
        layout.Controls.Add(interval);
        layout.Controls.Add(ManagementUi.Text("Leituras necessárias para confirmar uma alteração (1 a 5)"));
        var confirmations = new NumericUpDown { Minimum = 1, Maximum = 5, Value = Math.Clamp(configuration.Confirmations, 1, 5), Width = 140, AccessibleName = "Leituras para confirmação" };
        layout.Controls.Add(confirmations);
        var status = ManagementUi.Text("");
        var save = ManagementUi.Button("&Salvar critérios", true);
        var cancel = ManagementUi.Button("&Cancelar");
        cancel.DialogResult = DialogResult.Cancel;
        CancelButton = cancel;
        layout.Controls.Add(ManagementUi.Actions(save, cancel));
        layout.Controls.Add(status);
        Controls.Add(layout);
        var busy = false;
        // This blocks every close path while busy, including Esc through CancelButton and the
        // title-bar close.
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        save.Click += async (_, _) =>
        {
            // This stops a second save from starting while the first is still awaiting.
            if (busy) return;
            busy = true;
            save.Enabled = cancel.Enabled = false;
            status.Text = "Salvando…";
            // If login is required, the dialog calls expired and closes; any other error stays on
            // screen in status. The finally step re-enables the buttons only when the form was not
            // disposed by closing.
            try
            {
                await api.SaveMonitorAsync(new MonitorConfiguration
                {
                    AlertControllers = controllers.Checked, AlertCameras = cameras.Checked, AlertFaults = faults.Checked,
                    AlertDoors = doors.Checked, SendRecoveries = recoveries.Checked, PollSeconds = (int)interval.Value, Confirmations = (int)confirmations.Value
                }, token);
                // busy is cleared before Close, or the FormClosing handler would cancel this
                // close.
                busy = false; DialogResult = DialogResult.OK; Close();
            }
            catch (LoginRequiredException) { busy = false; expired(); Close(); }
            catch (Exception error) { status.Text = ManagementUi.Message(error); }
            finally { if (!IsDisposed) { busy = false; save.Enabled = cancel.Enabled = true; } }
        };
    }

    /// <summary>
    /// Each box is appended to layout when Toggle is called, so the order of the calls sets the
    /// order on screen.
    /// </summary>
    private CheckBox Toggle(string text, bool value)
    {
        var box = new CheckBox { Text = text, Checked = value, AutoSize = true, Margin = new Padding(0, 4, 0, 4) };
        layout.Controls.Add(box); return box;
    }
}
