// Stand-in for the DRAMETOR service, written from the desktop app's calls (ApiClient); not the real service.
// Start: dotnet run --project stubs/DrametorService -- --urls http://127.0.0.1:5080 [--seed file.json]
using Drametor.Jp.Desktop;
using DrametorService;

var builder = WebApplication.CreateBuilder(args);
builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var seed = builder.Configuration["seed"] is { Length: > 0 } file ? Path.GetFullPath(file) : Path.Combine(AppContext.BaseDirectory, "seed.json");
var store = Store.Load(seed);
var app = builder.Build();

var adminOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
{
    "/drametor/api/auth/users", "/drametor/api/auth/users/access", "/drametor/api/settings",
    "/drametor/api/central/links", "/drametor/api/central/links/prepare", "/drametor/api/central/links/remove"
};

// Bearer token for everything under /drametor/ but login; management needs a session that allowed it; admin routes an admin.
app.Use(async (c, next) =>
{
    var path = (c.Request.Path.Value ?? "").TrimEnd('/');
    if (path.StartsWith("/drametor/", StringComparison.OrdinalIgnoreCase) && !path.Equals("/drametor/desktop/api/login", StringComparison.OrdinalIgnoreCase))
    {
        Session? s;
        lock (store) s = store.Authenticate(c.Request.Headers.Authorization.ToString());
        var refusal = s is null ? Store.Error(401, "Entre novamente no aplicativo.")
            : path.StartsWith("/drametor/desktop/", StringComparison.OrdinalIgnoreCase) || path.Equals("/drametor/api/auth/me", StringComparison.OrdinalIgnoreCase) ? null
            : !s.Management ? Results.Json(new { code = "native_reconnect_required" }, statusCode: 403)
            : adminOnly.Contains(path) && !s.Account.IsAdmin ? Store.Error(403, "Sua conta não tem permissão para esta ação.")
            : null;
        if (refusal is not null)
        {
            await refusal.ExecuteAsync(c);
            return;
        }
        c.Items["session"] = s;
    }
    try
    {
        await next(c);
    }
    catch (BadHttpRequestException) when (!c.Response.HasStarted)
    {
        c.Response.StatusCode = 400;
        await c.Response.WriteAsJsonAsync(new { error = "Dados inválidos." });
    }
});

Session S(HttpContext c) => (Session)c.Items["session"]!;
IResult Locked(Func<IResult> action)
{
    lock (store) return action();
}

const string desktop = "/drametor/desktop/api/";
app.MapPost(desktop + "login", (LoginRequest r) => Locked(() => store.Login(r)));
app.MapGet(desktop + "events", (HttpContext c, string? after) => Locked(() => store.Events(S(c), after)));
app.MapPost(desktop + "test", (HttpContext c) => Locked(() => store.Test(S(c))));
app.MapPost(desktop + "logout", (HttpContext c) => Locked(() => store.Logout(S(c))));

const string api = "/drametor/api/";
app.MapGet(api + "auth/me", (HttpContext c) => Locked(() => store.Me(S(c))));
app.MapGet(api + "cities", (HttpContext c) => Locked(() => store.Cities(S(c))));
app.MapPost(api + "preferences", (HttpContext c, PreferenceSelection r) => Locked(() => store.Preferences(S(c), r)));
app.MapGet(api + "auth/users", () => Locked(store.Users));
app.MapPost(api + "auth/users", (CreateTeamUser r) => Locked(() => store.CreateUser(r)));
app.MapPost(api + "auth/users/access", (HttpContext c, EditTeamUser r) => Locked(() => store.EditUser(S(c), r)));
app.MapPost(api + "auth/password", (HttpContext c, PasswordChange r) => Locked(() => store.Password(S(c), r)));
app.MapGet(api + "painel", (HttpContext c) => Locked(() => store.Panel(S(c))));
app.MapPost(api + "alerts/ack", (HttpContext c, AckRequest r) => Locked(() => store.Ack(S(c), r)));
app.MapPost(api + "settings", (MonitorConfiguration r) => Locked(() => store.Settings(r)));
app.MapGet(api + "central/link", (HttpContext c) => Locked(() => store.CentralLink(S(c))));
app.MapGet(api + "central/links", () => Locked(store.CentralLinks));
foreach (var action in new[] { "link", "link/remove", "links/prepare", "links/remove" })
    app.MapPost(api + "central/" + action, (HttpContext c, CentralLinkChange r) => Locked(() => store.ChangeLink(S(c), action, r)));
app.MapPost(api + "central/ticket", (HttpContext c, TicketRequest r) => Locked(() => store.Ticket(S(c), r, false)));
app.MapPost(api + "central/app-ticket", (HttpContext c, TicketRequest r) => Locked(() => store.Ticket(S(c), r, true)));
app.MapPost(api + "equipe/native", (EquipeRequest r) => Locked(() => store.Equipe(r)));

app.MapPost("/stub/events", (StubEvent r) => Locked(() => store.Post(r)));

app.Run();
