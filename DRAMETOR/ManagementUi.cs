/*
 * Builds Windows Forms controls that share one look: headings, wrapping text, buttons with an
 * optional green primary style, a wrapping row of actions, and a read-only grid that selects one
 * full row at a time. It also turns exceptions into text for the user and wraps a city so list
 * controls show its name.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Drametor.Jp.Desktop;

/// <summary>Small form helpers shared by the account-management surfaces.</summary>
internal static class ManagementUi
{
    public static Label Heading(string text) => new() { Text = text, AutoSize = true, Font = new Font("Segoe UI Semibold", 18F), Margin = new Padding(0, 0, 0, 12) };
    /// <summary>
    /// A MaximumSize height of 0 leaves the height unbounded, so text wraps at 760 pixels wide and
    /// grows downward.
    /// </summary>
    public static Label Text(string text) => new() { Text = text, AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(0, 0, 0, 12) };
    /// <summary>
    /// Primary buttons turn off visual-style backgrounds so the custom green fill shows; other
    /// buttons keep the system control colors.
    /// </summary>
    public static Button Button(string text, bool primary = false) => new()
    {
        Text = text, AutoSize = true, MinimumSize = new Size(100, 36), Margin = new Padding(0, 0, 12, 0),
        BackColor = primary ? Color.FromArgb(31, 103, 58) : SystemColors.Control,
        ForeColor = primary ? Color.White : SystemColors.ControlText,
        UseVisualStyleBackColor = !primary
    };
    public static FlowLayoutPanel Actions(params Control[] controls)
    {
        var layout = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 12, 0, 8) };
        layout.Controls.AddRange(controls); return layout;
    }
    public static DataGridView Grid(params string[] names)
    {
        var table = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Lista de usuários da equipe"
        };
        table.DefaultCellStyle.SelectionBackColor = Color.FromArgb(31, 103, 58);
        table.DefaultCellStyle.SelectionForeColor = Color.White;
        table.RowTemplate.Height = 34;
        // Each name is used as both the column name and the header text.
        foreach (var name in names) table.Columns.Add(name, name);
        return table;
    }
    /// <summary>
    /// Only a DrametorApiException shows its own message; any other exception gets a fixed message
    /// asking the user to check the connection and retry.
    /// </summary>
    public static string Message(Exception error) => error is DrametorApiException ? error.Message : "Não foi possível carregar ou salvar. Confira a internet e tente novamente.";
    /// <summary>
    /// ToString returns the city name, which list controls such as a ComboBox use as display text.
    /// </summary>
    public sealed record CityItem(CityOption City) { public override string ToString() => City.Name; }
}
