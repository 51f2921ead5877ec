using System.Security.Cryptography;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Drametor.Jp.Desktop;

/// <summary>The Equipe site's new-occurrence page in a window of its own, with its own
/// profile, navigating only where EquipeAccess allows. With an account it first hands a
/// one-use Equipe code (PKCE, S256) to the entry, the way the map hands its code.</summary>
public sealed class EquipeOccurrenceWindow : Form
{
    private readonly string profileFolder;
    private readonly ApiClient? api;
    private readonly WebView2 page = new() { Dock = DockStyle.Fill };
    private readonly Label problem = new() { Dock = DockStyle.Top, AutoSize = false, Height = 40, Visible = false, Padding = new Padding(12, 8, 12, 8), BackColor = Color.FromArgb(252, 236, 236) };
    private Task? initialization;

    public EquipeOccurrenceWindow(string profileFolder, string entry, ApiClient? api)
    {
        this.profileFolder = profileFolder;
        this.api = api;
        Text = "Equipe · nova ocorrência · DRAMETOR";
        Font = new Font("Segoe UI", 10F);
        Size = new Size(1100, 800);
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(page);
        Controls.Add(problem);
        Shown += async (_, _) => await OpenAsync(entry);
    }

    public void Open(string entry)
    {
        Activate();
        _ = OpenAsync(entry);
    }

    private async Task InitializeAsync()
    {
        var environment = await CoreWebView2Environment.CreateAsync(null, profileFolder);
        await page.EnsureCoreWebView2Async(environment);
        var core = page.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.NavigationStarting += (_, e) => e.Cancel = !EquipeAccess.AllowsNavigation(e.Uri);
        core.FrameNavigationStarting += (_, e) => e.Cancel = e.Uri != "about:blank" && !EquipeAccess.AllowsNavigation(e.Uri);
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (EquipeAccess.AllowsNavigation(e.Uri)) core.Navigate(e.Uri);
        };
    }

    private async Task OpenAsync(string entry)
    {
        problem.Visible = false;
        try
        {
            await (initialization ??= InitializeAsync());
            var core = page.CoreWebView2;
            if (api is null)
            {
                core.Navigate(entry);
                return;
            }
            var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            var handoff = await api.EquipeTicketAsync(state, Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))), CancellationToken.None);
            if (IsDisposed) return;
            if (handoff.State != state || handoff.Code is not { Length: 64 } code || !code.All(char.IsAsciiHexDigit))
                throw new InvalidDataException();
            var content = new MemoryStream(Encoding.ASCII.GetBytes("code=" + code + "&code_verifier=" + verifier));
            core.NavigateWithWebResourceRequest(core.Environment.CreateWebResourceRequest(entry, "POST", content,
                "Content-Type: application/x-www-form-urlencoded\r\nX-Drametor-Native-Handoff: 1\r\n"));
        }
        catch (Exception error)
        {
            if (IsDisposed) return;
            problem.Text = error is LoginRequiredException
                ? "Sua conexão expirou. Entre novamente no DRAMETOR para abrir a Equipe."
                : "Não foi possível abrir a Equipe. Feche esta janela e tente novamente pelo mapa.";
            problem.Visible = true;
        }
    }

    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
