/*
 * Serves as an in-memory HTTP handler that answers the desktop client's API routes from fixed or
 * locally held data, so the screens can run without a network. SendAsync checks routes in tiers.
 * With SessionScenario set, the login, logout, feed and identity routes are answered first, and
 * other paths fall through. With StartupMode set, every remaining request ends inside the startup
 * block, is counted and gets a response. Otherwise the management routes run against the users
 * list and preferences, so writes are visible to later reads on the same instance.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Drametor.Jp.Desktop;

/// <summary>Synthetic contract server for UI validation only.</summary>
internal sealed class ManagementPreviewTransport : HttpMessageHandler
{
    /// <summary>
    /// Changed by the create and access routes. Usernames act as the key for duplicate checks and
    /// edits.
    /// </summary>
    private readonly List<TeamUser> users;
    private readonly CityOption[] cities;
    /// <summary>
    /// Replaced whole by the preferences route and read back by the cities route.
    /// </summary>
    private PreferenceSelection preferences;

    /// <summary>
    /// StartupMode is fixed for the handler's lifetime. SessionUsername has a value before any
    /// login.
    /// </summary>
    public ManagementPreviewTransport(bool startup = false)
    {
        StartupMode = startup;
        SessionUsername = "preview-session";
        users = [
            new("preview-admin", "Administrador de exemplo", "admin", true, null),
            new("operador-demo", "Marina · exemplo", "operador", true, ["154/1073"])
        ];
        cities = [new("jp/1066", "João Pessoa"), new("154/1073", "Jaraguá do Sul"), new("154/1065", "Sertãozinho - SP"), new("154/1068", "Gravataí - RS")];
        preferences = new PreferenceSelection(["154/1073"], true);
    }

    internal bool StartupMode { get; }
    internal int StartupAccountRequests { get; private set; }
    internal int StartupFeedRequests { get; private set; }
    internal int StartupLoginRequests { get; private set; }
    internal int StartupUnexpectedRequests { get; private set; }
    /// <summary>
    /// When set, every startup identity request fails with this status. This check comes before the
    /// first-request 503.
    /// </summary>
    internal HttpStatusCode? StartupAccountStatus { get; set; }
    /// <summary>
    /// Called after the matching counter is incremented, so the callback sees the updated count.
    /// </summary>
    internal Action? BeforeStartupResponse { get; set; }
    /// <summary>
    /// Decides whether the central ticket response carries a token and URL.
    /// </summary>
    internal bool MapLinked { get; set; }
    internal int MapTicketRequests { get; private set; }
    internal int AppMapTicketRequests { get; private set; }
    internal string? MapDestination { get; private set; }
    internal bool SessionScenario { get; set; }
    internal string SessionUsername { get; private set; }
    internal int SessionLogins { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var path = request.RequestUri!.AbsolutePath;
        if (SessionScenario)
        {
            if (path == "/drametor/desktop/api/login")
            {
                // Later identity responses in this scenario echo the username taken from the login
                // body.
                SessionUsername = (await request.Content!.ReadFromJsonAsync<LoginRequest>(token))!.Username;
                SessionLogins++;
                // The token letter alternates so consecutive logins differ: the first login
                // (SessionLogins 1) gets 'B' repeated 64 times, and the second gets 'C'.
                return Json(new LoginResponse(new(SessionLogins % 2 == 0 ? 'C' : 'B', 64), SessionUsername, "Conta sintética", DateTimeOffset.UtcNow.AddHours(1)));
            }
            if (path == "/drametor/desktop/api/logout")
            {
                return Json(new object());
            }
            if (path == "/drametor/desktop/api/events")
            {
                var synchronizedAt = DateTimeOffset.UtcNow;
                // An empty feed whose two timestamps are the same instant.
                return Json(new FeedResponse("session-fixture", false, false, "conectado", synchronizedAt, synchronizedAt, [], null));
            }
            if (path == "/drametor/api/auth/me")
            {
                return Json(new AccountDetails(SessionUsername, "Conta sintética", "operador", ["154/1073"], true));
            }
        }
        if (StartupMode)
        {
            // Cancellation is checked only on this path.
            token.ThrowIfCancellationRequested();
            if (path == "/drametor/api/auth/me" && request.Method == HttpMethod.Get)
            {
                StartupAccountRequests++;
                BeforeStartupResponse?.Invoke();
                if (StartupAccountStatus is { } accountStatus)
                {
                    return Json(new ApiError("Falha sintética de identidade."), accountStatus);
                }
                // Without a forced status, the first identity request gets 503 and later ones
                // succeed, for example request 1 gets 503 and request 2 gets the account.
                if (StartupAccountRequests == 1)
                {
                    return Json(new ApiError("Indisponibilidade sintética temporária."), HttpStatusCode.ServiceUnavailable);
                }
                return Json(new AccountDetails("preview", "Operador de exemplo", "operador", ["154/1073"], true));
            }
            if (path == "/drametor/desktop/api/events" && request.Method == HttpMethod.Get)
            {
                StartupFeedRequests++;
                BeforeStartupResponse?.Invoke();
                var emptySynchronizedAt = DateTimeOffset.UtcNow;
                // The id embeds the feed count so each response differs: startup-1, startup-2.
                return Json(new FeedResponse($"startup-{StartupFeedRequests}", false, false, "conectado", emptySynchronizedAt, emptySynchronizedAt, [], null));
            }
            // Login and all other unmatched paths get 403, with login counted separately.
            if (path == "/drametor/desktop/api/login") StartupLoginRequests++;
            else StartupUnexpectedRequests++;
            return Json(new ApiError("Operação não permitida na prévia de restauração."), HttpStatusCode.Forbidden);
        }
        // Outside startup mode the identity is an admin with a null city list, for any HTTP
        // method.
        if (path == "/drametor/api/auth/me") return Json(new AccountDetails("preview-admin", "Administrador de exemplo", "admin", null, true));
        if (path == "/drametor/api/central/ticket" && request.Method == HttpMethod.Post)
        {
            var body = await request.Content!.ReadFromJsonAsync<JsonElement>(token);
            var city = body.GetProperty("cityId").GetInt32();
            // Single throws when zero or several choices match the city id, and that exception
            // leaves SendAsync.
            var expected = MapAccess.Choices.Single(choice => choice.Municipality == city);
            MapDestination = body.GetProperty("destination").GetString();
            MapTicketRequests++;
            // When MapLinked is false, both the token and the URL are null.
            return Json(new ApiClient.CentralHandoff(MapLinked, MapLinked ? new string('A', 64) : null, MapLinked ? $"https://drametor.zalrivex.com.br:{expected.Port}/_acesso/central" : null));
        }
        if (path == "/drametor/api/central/app-ticket" && request.Method == HttpMethod.Post)
        {
            var body = await request.Content!.ReadFromJsonAsync<JsonElement>(token);
            var expected = MapAccess.Choices.Single(choice => choice.Municipality == body.GetProperty("cityId").GetInt32());
            MapDestination = body.GetProperty("destination").GetString();
            AppMapTicketRequests++;
            // Unlike the central ticket, the app ticket always returns a token and URL.
            return Json(new ApiClient.AppGatewayHandoff(new('A', 64), $"https://drametor.zalrivex.com.br:{expected.Port}/_acesso/app-session"));
        }
        // Each preferred city id is paired with a timestamp one day before now.
        if (path == "/drametor/api/cities") return Json(new CityOptions(cities, new(preferences.CityIds.ToDictionary(id => id, _ => DateTimeOffset.UtcNow.AddDays(-1)), preferences.SendRecoveries)));
        if (path == "/drametor/api/auth/users" && request.Method == HttpMethod.Get) return Json(users);
        // Any non-GET method on this path creates a user.
        if (path == "/drametor/api/auth/users")
        {
            var input = await request.Content!.ReadFromJsonAsync<CreateTeamUser>(token);
            if (input is null) return Json(new ApiError("Dados inválidos."), HttpStatusCode.BadRequest);
            if (users.Any(user => user.Username == input.Username)) return Json(new ApiError("Esse nome de usuário já está cadastrado."), HttpStatusCode.BadRequest);
            // New users start enabled, and admins are stored with a null city list.
            users.Add(new TeamUser(input.Username, input.DisplayName, input.Role, true, input.Role == "admin" ? null : input.AllowedCityIds));
            return Json(new object());
        }
        if (path == "/drametor/api/auth/users/access")
        {
            var input = await request.Content!.ReadFromJsonAsync<EditTeamUser>(token);
            // Errors here return empty-object bodies, unlike the create route.
            if (input is null) return Json(new object(), HttpStatusCode.BadRequest);
            var index = users.FindIndex(user => user.Username == input.Username);
            if (index < 0) return Json(new object(), HttpStatusCode.NotFound);
            // Replaces the whole entry, including Enabled. Matching is by username, so a username
            // cannot change here.
            users[index] = new TeamUser(input.Username, input.DisplayName, input.Role, input.Enabled, input.Role == "admin" ? null : input.AllowedCityIds);
            return Json(new object());
        }
        if (path == "/drametor/api/preferences")
        {
            // A null body keeps the previous preferences.
            preferences = await request.Content!.ReadFromJsonAsync<PreferenceSelection>(token) ?? preferences;
            return Json(new object());
        }
        // Returns one alert from four minutes ago, one event from two minutes ago and a default
        // configuration.
        if (path == "/drametor/api/painel") return Json(new PanelSnapshot(new ServerAlert[] { new("synthetic-condition", "Jaraguá do Sul", "Sem comunicação", "Controlador de exemplo, sem conexão real", DateTimeOffset.UtcNow.AddMinutes(-4), null) }, [new ServerEvent("synthetic-event", "Jaraguá do Sul", "Comunicação restabelecida", "Câmera de exemplo, sem conexão real", DateTimeOffset.UtcNow.AddMinutes(-2), "normalizacao")], new MonitorConfiguration()));
        // These routes succeed without reading the request body.
        if (path is "/drametor/api/auth/password" or "/drametor/api/settings" or "/drametor/api/alerts/ack") return Json(new object());
        return Json(new ApiError("Rota não prevista na simulação."), HttpStatusCode.NotFound);
    }

    /// <summary>
    /// Serializes any value as JSON content, with a default status of 200.
    /// </summary>
    internal static HttpResponseMessage Json(object value, HttpStatusCode code = HttpStatusCode.OK) => new(code) { Content = JsonContent.Create(value) };
}
