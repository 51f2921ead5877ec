/*
 * These tests check the desktop client: its local store, its API error mapping and preview
 * sessions, the main form's preview reports, the account and team panes and dialogs, and the map
 * pane's ticket and city checks. Each window test runs through Ui.Run, which queues the body to
 * one background STA thread and hosts it inside Application.Run of a fresh form. Tests find
 * controls by button text or AccessibleName and poll state with Ui.Until. FakeService replaces the
 * network under a real ApiClient by being passed to the client's non-public constructor, and it
 * keeps a log of each request it answers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Drametor.Jp.Desktop;

namespace Drametor.Tests.App;

/// <summary>Runs a test body inside Application.Run of the form it creates, on the one STA thread of the
/// UI tests: Mono's WindowsFormsSynchronizationContext posts to the thread that made the process's first control.</summary>
static class Ui
{
    /// <summary>
    /// Every Ui.Run adds exactly one job here, and the single thread below takes the jobs in order,
    /// so window tests run one after another on the same thread.
    /// </summary>
    static readonly BlockingCollection<Action> Jobs = [];

    /// <summary>
    /// The thread is STA because WinForms needs that apartment, and it is a background thread so
    /// that it does not keep the test process alive. Nothing here calls CompleteAdding, so the loop
    /// waits for jobs for the life of the process.
    /// </summary>
    static Ui()
    {
        var thread = new Thread(() => { foreach (var job in Jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true, Name = "UI tests" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// The default host is a 1000 by 760 form that stays out of the taskbar. The test body receives
    /// it as the parent for panes and dialogs.
    /// </summary>
    public static void Run(Func<Form, Task> body) => Run(() => new Form { Size = new(1000, 760), ShowInTaskbar = false }, body);

    /// <summary>
    /// The caller's thread blocks until the job sets finished, or until the timeout runs out. The
    /// first exception from create, from Application.Run, from the body or from the ThreadException
    /// handler is rethrown here. Done turns true only after the body has run to its end. For
    /// example, if the form closes while the body is still awaiting, Application.Run returns and
    /// finished is set, but done stays false and the final assert fails.
    /// </summary>
    public static void Run<T>(Func<T> create, Func<T, Task> body, int seconds = 120) where T : Form
    {
        Exception? error = null;
        var done = false;
        var finished = new ManualResetEventSlim();
        // The ??= keeps only the first exception; any later one is dropped. The handler is
        // detached in the finally below, whether the wait succeeds or times out.
        ThreadExceptionEventHandler unhandled = (_, e) => error ??= e.Exception;
        Application.ThreadException += unhandled;
        Jobs.Add(() =>
        {
            try
            {
                var form = create();
                // The body starts on Shown, after the form has a handle and is on screen. Its
                // awaits resume inside the running message loop. Whether the body succeeds or
                // fails, the form is then closed, and that ends Application.Run and with it the
                // job.
                form.Shown += async (_, _) =>
                {
                    try { await body(form); done = true; }
                    catch (Exception e) { error ??= e; }
                    // The body may already have closed the form itself, so it is closed here only
                    // while it is still undisposed.
                    if (!form.IsDisposed) form.Close();
                };
                Application.Run(form);
            }
            catch (Exception e) { error ??= e; }
            finally { finished.Set(); }
        });
        try
        {
            // A timeout turns into a TimeoutException for the test. The ThreadException handler is
            // still removed on this path.
            if (!finished.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("The UI test did not finish.");
        }
        finally { Application.ThreadException -= unhandled; }
        // ExceptionDispatchInfo rethrows the exception with its original stack trace instead of
        // wrapping it.
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
        Assert.True(done, "The UI test body did not run to its end.");
    }

    /// <summary>
    /// The walk is depth first and pre-order: each child comes before its own descendants. The root
    /// itself is left out.
    /// </summary>
    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
    /// <summary>
    /// First throws InvalidOperationException when no control matches, so a missing button or field
    /// fails the test right there.
    /// </summary>
    public static T Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().First(match);
    /// <summary>
    /// The text must match exactly, including the &amp; mnemonic marker, as in "&amp;Novo usuário".
    /// </summary>
    public static void Click(Control root, string text) => Find<Button>(root, b => b.Text == text).PerformClick();
    /// <summary>
    /// Fields are found by AccessibleName, not by a label. Setting Text replaces the whole content,
    /// so a later call overwrites the earlier input.
    /// </summary>
    public static void Type(Control root, string field, string text) => Find<TextBox>(root, b => b.AccessibleName == field).Text = text;
    /// <summary>
    /// This is an ordinal prefix match on the Text of every descendant, so a longer status message
    /// still counts.
    /// </summary>
    public static bool Shows(Control root, string text) => All(root).Any(c => c.Text.StartsWith(text, StringComparison.Ordinal));

    /// <summary>
    /// The condition is polled every 20 ms for up to 20 seconds, then a TimeoutException is thrown.
    /// Inside Ui.Run the awaits resume on the UI thread, so the condition reads the controls on
    /// their own thread.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The window did not reach the expected state.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Each call creates a new empty folder named by a GUID under the system temp folder. Nothing
    /// here deletes it afterwards.
    /// </summary>
    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "drametor-tests", Guid.NewGuid().ToString("N"))).FullName;
}

/// <summary>A service stand-in that records each request ("path body") and answers it.</summary>
sealed class FakeService(Func<string, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Each entry is the request's absolute path, a space, and then the request body, or nothing
    /// after the space when the request has no content. MapTests relies on that format through its
    /// StartsWith check.
    /// </summary>
    public readonly List<string> Seen = [];

    /// <summary>
    /// The client is built through its non-public constructor that takes this handler, so every
    /// request it sends arrives at SendAsync below. Only instance, non-public constructors are
    /// searched.
    /// </summary>
    public ApiClient Client() => (ApiClient)Activator.CreateInstance(typeof(ApiClient),
        BindingFlags.Instance | BindingFlags.NonPublic, null, [this], null)!;

    /// <summary>
    /// The status number is cast straight to HttpStatusCode. The content is always labeled JSON,
    /// even when the body is empty.
    /// </summary>
    public static HttpResponseMessage Answer(int status, string body = "") =>
        new((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The request body is read before the answer is chosen, and the answer depends only on the
    /// path.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Seen.Add(request.RequestUri!.AbsolutePath + " " + (request.Content is null ? "" : await request.Content.ReadAsStringAsync()));
        return answer(request.RequestUri.AbsolutePath);
    }
}

/// <summary>
/// Putting these classes in the xUnit collection "UI" keeps their tests from running in parallel
/// with one another.
/// </summary>
[Collection("UI")]
public sealed class ClientTests
{
    /// <summary>
    /// The record is read back equal to what was written. The file, decoded as Latin-1 (where each
    /// byte maps to one character), must not contain the username in plain text. Deleting removes
    /// the file, and a read after that gives null.
    /// </summary>
    [Fact]
    public void LocalStoreKeepsRecordsProtectedOnDisk()
    {
        var folder = Ui.Temp();
        var store = new LocalStore(folder);
        var record = new LoginResponse(new string('Q', 64), "operador-distinto", "Marina", new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero));
        store.Write("session", record);

        Assert.Equal(record, store.Read<LoginResponse>("session"));
        var file = Path.Combine(folder, "session.dat");
        Assert.DoesNotContain("operador-distinto", Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(file)));
        store.Delete("session");
        Assert.False(File.Exists(file));
        Assert.Null(store.Read<LoginResponse>("session"));
    }

    /// <summary>
    /// The table maps each refusal to what the user sees. 401 always means a new login is required.
    /// 403 shows a permission message, or a reconnect message when the body's code asks for one. A
    /// 400 with an "error" field shows that server text, while a 400 without one falls back to the
    /// generic message. 429 asks the user to wait. A 500 shows the generic message and ignores the
    /// server's own error text.
    /// </summary>
    [Theory]
    [InlineData(401, "", null)]
    [InlineData(403, "", "Sua conta não tem permissão para esta ação.")]
    [InlineData(403, "{\"code\":\"native_reconnect_required\"}", "Atualize sua conexão na aba Conta: informe sua senha e clique em Atualizar conexão. Os alertas atuais continuam ativos.")]
    [InlineData(400, "{\"error\":\"Cidade fora da sua conta.\"}", "Cidade fora da sua conta.")]
    [InlineData(400, "", "Não foi possível concluir. Confira a conexão e tente novamente.")]
    [InlineData(429, "", "Aguarde alguns minutos antes de tentar novamente.")]
    [InlineData(500, "{\"error\":\"interno\"}", "Não foi possível concluir. Confira a conexão e tente novamente.")]
    public async Task ManagementRefusalsBecomeTheUsersMessage(int status, string body, string? message)
    {
        using var api = new FakeService(_ => FakeService.Answer(status, body)).Client();
        var error = await Record.ExceptionAsync(() => api.UsersAsync());
        if (message is null) Assert.IsType<LoginRequiredException>(error);
        else Assert.Equal(message, Assert.IsType<DrametorApiException>(error).Message);
    }

    /// <summary>
    /// For both the feed read and the account call, the token changes while the preview transport
    /// is answering. The client must then throw SessionChangedException instead of returning data
    /// that belongs to the old session.
    /// </summary>
    [Fact]
    public async Task AnswerToAReplacedSessionIsDiscarded()
    {
        foreach (var feed in new[] { false, true })
        {
            using var api = ApiClient.Preview(true);
            api.PreviewTransport!.BeforeStartupResponse = () => api.Token = new string('B', 64);
            await Assert.ThrowsAsync<SessionChangedException>(async () =>
            {
                if (feed) await api.ReadAsync(null);
                else await api.AccountAsync();
            });
        }
    }

    /// <summary>
    /// The preview session logs in, stores the token, reads the fixed feed cursor, checks the
    /// account's username and its single city grant, and logs out. A second, separate preview
    /// client then confirms that creating the existing username is refused with the duplicate-name
    /// message.
    /// </summary>
    [Fact]
    public async Task PreviewSessionSignsInReadsTheFeedAndSignsOut()
    {
        using var api = ApiClient.Preview();
        api.PreviewTransport!.SessionScenario = true;
        var login = await api.LoginAsync("marina.sintetica", "senha-sintetica", CancellationToken.None);
        Assert.Equal("marina.sintetica", login!.Username);
        api.Token = login.Token;
        Assert.Equal("session-fixture", (await api.ReadAsync(null))!.Cursor);
        var account = await api.AccountAsync();
        Assert.Equal("marina.sintetica", account!.Username);
        Assert.Equal(["154/1073"], account.AllowedCityIds!);
        await api.LogoutAsync(CancellationToken.None);

        using var admin = ApiClient.Preview();
        var taken = await Assert.ThrowsAsync<DrametorApiException>(() =>
            admin.CreateUserAsync(new("operador-demo", "Outra pessoa", "Senha-123", "operador", ["154/1073"]), CancellationToken.None));
        Assert.Equal("Esse nome de usuário já está cadastrado.", taken.Message);
    }
}

[Collection("UI")]
public sealed class MainFormReportTests
{
    /// <summary>
    /// The startup report must count exactly two account requests and two feed requests.
    /// </summary>
    [Fact]
    public void StartupReportRecoversOperatorGrantsOnTheSecondPoll()
    {
        var folder = Ui.Temp();
        Ui.Run(() => new MainForm(false, preview: true, startupPreview: true), form => form.WriteStartupPreviewReportAsync(folder));
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "startup-preview.json")));
        Assert.Equal(2, report.RootElement.GetProperty("accountRequests").GetInt32());
        Assert.Equal(2, report.RootElement.GetProperty("feedRequests").GetInt32());
    }

    /// <summary>
    /// Only the presence of the report file is checked here, not its content.
    /// </summary>
    [Fact]
    public void ManagementReportDrivesBothPanesAndTheContract()
    {
        var folder = Ui.Temp();
        Ui.Run(() => new MainForm(false, preview: true, managementPreviewOnly: true), form => form.WriteManagementPreviewReportAsync(folder));
        Assert.True(File.Exists(Path.Combine(folder, "management-preview.json")));
    }
}

[Collection("UI")]
public sealed class ManagementViewTests
{
    /// <summary>
    /// The preview team list starts with two rows. The dialog refuses to save without a username,
    /// and after the three fields are filled it refuses again without a city. Neither refusal adds
    /// a user. Once the city is checked, the new user appears in the grid, with the city name in
    /// the fifth cell.
    /// </summary>
    [Fact]
    public void NewUserIsRefusedUntilCompleteThenListedByThePane() => Ui.Run(async host =>
    {
        using var api = ApiClient.Preview();
        var pane = new TeamManagementPane(api, () => { }, CancellationToken.None);
        host.Controls.Add(pane);
        await pane.LoadAsync();
        var grid = Ui.Find<DataGridView>(pane, _ => true);
        Assert.Equal(2, grid.Rows.Count);

        // The dialog driver is started before the click, so its polling is already running when
        // the dialog appears, whether or not the click returns first.
        var driving = FillDialogAsync();
        Ui.Click(pane, "&Novo usuário");
        await driving;
        await Ui.Until(() => Ui.Shows(pane, "Usuário criado."));
        var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "nova.operadora");
        Assert.Equal("Jaraguá do Sul", row.Cells[4].Value);

        async Task FillDialogAsync()
        {
            TeamUserDialog? dialog = null;
            await Ui.Until(() => (dialog = Application.OpenForms.OfType<TeamUserDialog>().FirstOrDefault(d => d.Visible)) is not null);
            try
            {
                Ui.Click(dialog!, "C&riar usuário");
                Assert.True(Ui.Shows(dialog!, "Informe o nome de usuário."));
                Ui.Type(dialog!, "Usuário", "nova.operadora");
                Ui.Type(dialog!, "Nome de exibição", "Nova operadora");
                Ui.Type(dialog!, "Senha inicial", "Senha-inicial-1");
                Ui.Click(dialog!, "C&riar usuário");
                Assert.True(Ui.Shows(dialog!, "Marque ao menos uma cidade para o operador."));
                Assert.Equal(2, (await api.UsersAsync())!.Length);
                var places = Ui.Find<CheckedListBox>(dialog!, _ => true);
                // FindIndex gives -1 when the city is missing from the list, and SetItemChecked
                // then throws. A missing city therefore fails the test here.
                places.SetItemChecked(places.Items.Cast<object>().ToList().FindIndex(c => c.ToString() == "Jaraguá do Sul"), true);
                Ui.Click(dialog!, "C&riar usuário");
            }
            catch
            {
                // On failure the dialog is closed before the exception is rethrown, so the pane
                // and the host form can still finish.
                dialog?.Close();
                throw;
            }
        }
    });

    /// <summary>
    /// A mismatched repeat is refused, and so is a new password equal to the current one; neither
    /// calls the callback or clears the token. A valid change calls the callback once, clears
    /// api.Token and sets DialogResult to OK.
    /// </summary>
    [Fact]
    public void PasswordChangeRefusesBadInputAndSignsOutAfterAChange() => Ui.Run(async host =>
    {
        using var api = ApiClient.Preview();
        var changed = 0;
        var dialog = new PasswordChangeDialog(api, () => changed++, () => { }, CancellationToken.None);
        dialog.Show(host);
        Ui.Type(dialog, "Senha atual", "Antiga-123");
        Ui.Type(dialog, "Nova senha", "Nova-456");
        Ui.Type(dialog, "Repita a nova senha", "Nova-789");
        Ui.Click(dialog, "&Alterar senha");
        Assert.True(Ui.Shows(dialog, "A repetição não é igual à nova senha."));
        Ui.Type(dialog, "Nova senha", "Antiga-123");
        Ui.Type(dialog, "Repita a nova senha", "Antiga-123");
        Ui.Click(dialog, "&Alterar senha");
        Assert.True(Ui.Shows(dialog, "A nova senha precisa ser diferente da atual."));
        Assert.Equal(0, changed);
        Assert.NotNull(api.Token);

        Ui.Type(dialog, "Nova senha", "Nova-456");
        Ui.Type(dialog, "Repita a nova senha", "Nova-456");
        Ui.Click(dialog, "&Alterar senha");
        await Ui.Until(() => changed == 1);
        Assert.Null(api.Token);
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
    });

    /// <summary>
    /// The preview account starts with only Jaraguá do Sul checked. After it is swapped for
    /// Sertãozinho and saved, the stored preferences hold just the key "154/1065", and
    /// SendRecoveries stays true.
    /// </summary>
    [Fact]
    public void NotificationChoiceIsSavedForTheAccount() => Ui.Run(async host =>
    {
        using var api = ApiClient.Preview();
        var pane = new NotificationPreferencesPane(api, () => { }, CancellationToken.None);
        host.Controls.Add(pane);
        await pane.LoadAsync();
        var cities = Ui.Find<CheckedListBox>(pane, _ => true);
        var names = cities.Items.Cast<object>().Select(c => c.ToString()).ToList();
        Assert.Equal(["Jaraguá do Sul"], cities.CheckedItems.Cast<object>().Select(c => c.ToString()));
        cities.SetItemChecked(names.IndexOf("Jaraguá do Sul"), false);
        cities.SetItemChecked(names.IndexOf("Sertãozinho - SP"), true);
        Ui.Click(pane, "&Salvar notificações");
        await Ui.Until(() => Ui.Shows(pane, "Notificações salvas."));
        var saved = (await api.CitiesAsync())!.Preferences;
        Assert.Equal(["154/1065"], saved.CitiesSinceUtc.Keys);
        Assert.True(saved.SendRecoveries);
    });

    /// <summary>
    /// The test waits until the grid shows exactly one open alert and the acknowledge button is
    /// enabled. The second cell must read "Sem comunicação". After the click, the confirmation text
    /// must appear.
    /// </summary>
    [Fact]
    public void ServerAlertIsShownAndAcknowledged() => Ui.Run(async host =>
    {
        using var api = ApiClient.Preview();
        var dialog = new ServerAlertsDialog(api, () => { }, CancellationToken.None);
        dialog.Show(host);
        var alerts = Ui.Find<DataGridView>(dialog, g => g.AccessibleName == "Ocorrências abertas");
        var acknowledge = Ui.Find<Button>(dialog, b => b.Text == "&Ciente");
        await Ui.Until(() => alerts.Rows.Count == 1 && acknowledge.Enabled);
        Assert.Equal("Sem comunicação", alerts.Rows[0].Cells[1].Value);
        acknowledge.PerformClick();
        await Ui.Until(() => Ui.Shows(dialog, "Ocorrência marcada como ciente."));
        dialog.Close();
    });
}

[Collection("UI")]
public sealed class MapTests
{
    /// <summary>
    /// Hex is 64 lowercase hex digits. NotHex is the same string with a final "g", so only that
    /// last character fails the hex check.
    /// </summary>
    const string Hex = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    const string NotHex = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdeg";
    const string Jaragua = "https://drametor.zalrivex.com.br:18444/_acesso/central";

    /// <summary>
    /// The ticket is opened only when its code is 64 hex digits and its URL uses the Jaraguá do Sul
    /// port, 18444. A URL on port 18443 or a non-hex code leaves the pane showing its failure
    /// message. Every row must send the ticket request with cityId 1073, taken from the "154/1073"
    /// grant.
    /// </summary>
    [Theory]
    [InlineData(Hex, Jaragua, true)]
    [InlineData(Hex, "https://drametor.zalrivex.com.br:18443/_acesso/central", false)]
    [InlineData(NotHex, Jaragua, false)]
    public void HandoffOpensOnlyTheExpectedTicket(string code, string url, bool opens) => Ui.Run(async host =>
    {
        var service = new FakeService(path => path.EndsWith("/api/central/ticket")
            ? FakeService.Answer(200, JsonSerializer.Serialize(new { linked = true, code, url }))
            : FakeService.Answer(404));
        var pane = new MapPane(new LocalStore(Ui.Temp()), Path.Combine(Ui.Temp(), "MapProfile")) { LoginApi = service.Client() };
        host.Controls.Add(pane);
        pane.SetAccount("op");
        pane.SetCityAccess(["154/1073"]);
        await pane.OpenAsync();
        Assert.Contains(service.Seen, seen => seen.StartsWith("/drametor/api/central/ticket ") && seen.Contains("\"cityId\":1073"));
        Assert.Equal(!opens, pane.MessageVisible);
        Assert.Equal(!opens, Ui.Shows(pane, "Não foi possível iniciar o mapa."));
    });

    /// <summary>
    /// With no grants set, the selected central is João Pessoa. A grant of "154/1073" narrows the
    /// choices to Jaraguá do Sul and selects it. An empty grant list shows the "no central"
    /// message, while null lifts the restriction and allows every choice again. The body is
    /// synchronous, so it returns a completed task.
    /// </summary>
    [Fact]
    public void CityGrantsDecideWhichCentralsOpen() => Ui.Run(host =>
    {
        var pane = new MapPane(new LocalStore(Ui.Temp()), Ui.Temp());
        host.Controls.Add(pane);
        pane.SetAccount("op");
        Assert.Equal(MapCentral.JoaoPessoa, pane.SelectedCentral);
        pane.SetCityAccess(["154/1073"]);
        Assert.Equal([MapCentral.JaraguaDoSul], MapAccess.Choices.Select(c => c.Value).Where(pane.CanAccessCentral));
        Assert.Equal(MapCentral.JaraguaDoSul, pane.SelectedCentral);
        pane.SetCityAccess([]);
        Assert.True(pane.MessageVisible && Ui.Shows(pane, "Nenhuma Central está disponível"));
        pane.SetCityAccess(null);
        Assert.All(MapAccess.Choices, c => Assert.True(pane.CanAccessCentral(c.Value)));
        return Task.CompletedTask;
    });
}
