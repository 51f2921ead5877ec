// Stand-in for the DRAMETOR service, written from the desktop app's calls (ApiClient); not the real service.
// All state lives in memory; one lock (taken by Program) guards it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Drametor.Jp.Desktop;
using Drametor.Navigation;

namespace DrametorService;

public sealed record SeedUser(string Username, string DisplayName, string Password, string Role, bool Enabled = true,
    string[]? AllowedCityIds = null, string[]? ChosenCityIds = null, bool SendRecoveries = true);
public sealed record SeedDevice(string CityId, string Category, string Id, string Name);
public sealed record CentralAccount(string Username, string Password);
public sealed record Seed(SeedUser[] Users, CityOption[] Cities, SeedDevice[] Devices, CentralAccount[] CentralAccounts);

// Shapes of the records nested in the app's ApiClient (not part of the core library).
public sealed record CentralLinkStatus(string Username, string State, string? CentralUsername, string Revision);
public sealed record CentralHandoff(bool Linked, string? Code, string? Url);
public sealed record AppGatewayHandoff(string Code, string Url);
public sealed record EquipeHandoff(string Code, string State);
public sealed record CentralLinkChange(string? Username, string? CurrentPassword, string? CentralUsername, string? CentralPassword, string? Revision);

public sealed record TicketRequest(int CityId, string? Destination);
public sealed record EquipeRequest(string? ClientState, string? CodeChallenge);
public sealed record AckRequest(string? Id);
public sealed record StubEvent(string? City, string? Category, string? Device, string? Type, string? Title, string? Description, string? Kind);

public sealed class Account
{
    public required string Username;
    public required string DisplayName;
    public required string Password;
    public required string Role;
    public bool Enabled = true;
    public string[]? Allowed;
    public Dictionary<string, DateTimeOffset> Since = new(StringComparer.Ordinal);
    public bool SendRecoveries = true;
    public string Link = "none";
    public string? Central;
    public string Revision = Store.Hex(8);
    public bool IsAdmin => Role == "admin";
    public bool CanAccess(string? city) => city is not null && (IsAdmin || Allowed?.Contains(city, StringComparer.Ordinal) == true);
}

public sealed class Session(string token, Account account, bool management, DateTimeOffset expires)
{
    public string Token { get; } = token;
    public Account Account { get; } = account;
    public bool Management { get; } = management;
    public DateTimeOffset Expires { get; } = expires;
    public Diagnostic? Test { get; set; }
}

public sealed class Store
{
    private readonly Dictionary<string, Account> users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> centrals = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);
    private readonly CityOption[] cities;
    private readonly SeedDevice[] devices;
    private readonly List<(long Seq, DesktopEvent Event)> feed = [];
    private readonly List<(string City, ServerEvent Event)> history = [];
    private readonly Dictionary<string, (string City, ServerAlert Alert)> alerts = new(StringComparer.Ordinal);
    private MonitorConfiguration settings = new();
    private long sequence;

    public static Store Load(string path) =>
        new(JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException($"{path}: seed vazio."));

    private Store(Seed seed)
    {
        cities = seed.Cities ?? [];
        devices = seed.Devices ?? [];
        foreach (var c in cities)
            if (!EquipmentTarget.Cities.ContainsKey(c.Id)) throw new InvalidDataException($"seed: cidade {c.Id} fora de EquipmentTarget.Cities.");
        foreach (var d in devices)
            if (City(d.CityId) is null || EquipmentTarget.Create(d.CityId, d.Category, d.Id) is null)
                throw new InvalidDataException($"seed: equipamento inválido {d.CityId}/{d.Category}/{d.Id}.");
        foreach (var a in seed.CentralAccounts ?? []) centrals[a.Username] = a.Password;
        foreach (var u in seed.Users ?? [])
        {
            if (u.Role is not ("admin" or "operador")) throw new InvalidDataException($"seed: perfil inválido para {u.Username}.");
            var account = new Account
            {
                Username = u.Username, DisplayName = u.DisplayName, Password = u.Password, Role = u.Role, Enabled = u.Enabled,
                Allowed = u.Role == "admin" ? null : u.AllowedCityIds ?? [], SendRecoveries = u.SendRecoveries
            };
            foreach (var id in (account.Allowed ?? []).Concat(u.ChosenCityIds ?? []))
                if (City(id) is null || !account.CanAccess(id)) throw new InvalidDataException($"seed: cidade {id} inválida para {u.Username}.");
            foreach (var id in u.ChosenCityIds ?? []) account.Since[id] = DateTimeOffset.UtcNow;
            users.Add(u.Username, account);
        }
    }

    public static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    public static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
    private static IResult Ok() => Results.Json(new { });
    private CityOption? City(string? id) => cities.FirstOrDefault(c => c.Id == id);

    // The password the account enters with: the Central's once linked, the app's otherwise.
    private bool EntryPassword(Account a, string? password) => password is not null &&
        (a.Link == "linked" ? centrals.TryGetValue(a.Central!, out var central) && central == password : a.Password == password);

    private void Revoke(Account a)
    {
        foreach (var token in sessions.Where(s => s.Value.Account == a).Select(s => s.Key).ToList()) sessions.Remove(token);
    }

    public Session? Authenticate(string header)
    {
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !sessions.TryGetValue(header[7..].Trim(), out var s)) return null;
        if (s.Expires > DateTimeOffset.UtcNow && s.Account.Enabled) return s;
        sessions.Remove(s.Token);
        return null;
    }

    // ---- desktop: /drametor/desktop/api/

    public IResult Login(LoginRequest r)
    {
        var name = r.Username?.Trim() ?? "";
        var a = users.GetValueOrDefault(name) ?? users.Values.FirstOrDefault(u =>
            u.Link == "linked" && string.Equals(u.Central, name, StringComparison.OrdinalIgnoreCase));
        if (a is not { Enabled: true } || !EntryPassword(a, r.Password)) return Error(401, "Usuário ou senha inválidos.");
        var s = new Session(Hex(32), a, r.AllowManagement, DateTimeOffset.UtcNow.AddDays(30));
        sessions[s.Token] = s;
        return Results.Json(new LoginResponse(s.Token, a.Username, a.DisplayName, s.Expires));
    }

    public IResult Events(Session s, string? after)
    {
        var now = DateTimeOffset.UtcNow;
        var a = s.Account;
        var chosen = a.Since.Where(p => a.CanAccess(p.Key)).ToDictionary(StringComparer.Ordinal);
        var cursor = sequence;
        DesktopEvent[] events = [];
        bool gap = false, more = false;
        if (after is not null)
        {
            // An unknown cursor (for example one from before a restart) is a gap: start again from now.
            if (!long.TryParse(after, NumberStyles.None, CultureInfo.InvariantCulture, out var from) || from > sequence) gap = true;
            else
            {
                var matching = feed.Where(e => e.Seq > from && chosen.TryGetValue(e.Event.CityId, out var since)
                    && e.Event.OccurredUtc >= since && (e.Event.Type != "normalizacao" || a.SendRecoveries)).Take(101).ToList();
                if (more = matching.Count > 100) { matching.RemoveAt(100); cursor = matching[^1].Seq; }
                events = [.. matching.Select(e => e.Event)];
            }
        }
        if (s.Test?.ExpiresUtc <= now) s.Test = null;
        return Results.Json(new FeedResponse(cursor.ToString(CultureInfo.InvariantCulture), gap, more,
            chosen.Count == 0 ? "sem_cidades" : "conectado", now, now, events, s.Test));
    }

    public IResult Test(Session s) => Results.Json(s.Test = new Diagnostic(Hex(8), DateTimeOffset.UtcNow.AddMinutes(10)));

    public IResult Logout(Session s)
    {
        sessions.Remove(s.Token);
        return Ok();
    }

    // ---- management: /drametor/api/

    public IResult Me(Session s) =>
        Results.Json(new AccountDetails(s.Account.Username, s.Account.DisplayName, s.Account.Role, s.Account.IsAdmin ? null : s.Account.Allowed, s.Management));

    public IResult Cities(Session s) => Results.Json(new CityOptions([.. cities.Where(c => s.Account.CanAccess(c.Id))],
        new(s.Account.Since.Where(p => s.Account.CanAccess(p.Key)).ToDictionary(StringComparer.Ordinal), s.Account.SendRecoveries)));

    public IResult Preferences(Session s, PreferenceSelection r)
    {
        if (r.CityIds is null) return Error(400, "Dados inválidos.");
        var a = s.Account;
        var ids = r.CityIds.Distinct(StringComparer.Ordinal).ToArray();
        var refused = ids.Where(id => City(id) is null || !a.CanAccess(id)).ToArray();
        if (refused.Length > 0) return Error(400, "Cidade não permitida para esta conta: " + string.Join(", ", refused) + ".");
        var now = DateTimeOffset.UtcNow;
        a.Since = ids.ToDictionary(id => id, id => a.Since.TryGetValue(id, out var since) ? since : now, StringComparer.Ordinal);
        a.SendRecoveries = r.SendRecoveries;
        return Ok();
    }

    public IResult Users() => Results.Json(users.Values.Select(a => new TeamUser(a.Username, a.DisplayName, a.Role, a.Enabled, a.Allowed!)).ToArray());

    public IResult CreateUser(CreateTeamUser r)
    {
        var name = r.Username?.Trim() ?? "";
        if (name.Length == 0 || string.IsNullOrWhiteSpace(r.DisplayName) || string.IsNullOrEmpty(r.Password))
            return Error(400, "Preencha usuário, nome e senha.");
        if (users.ContainsKey(name) || users.Values.Any(u => string.Equals(u.Central, name, StringComparison.OrdinalIgnoreCase)))
            return Error(400, "Esse nome de usuário já está cadastrado.");
        if (!Regex.IsMatch(name, @"\A[A-Za-z0-9._-]{3,40}\z"))
            return Error(400, "Use de 3 a 40 letras, números, ponto, hífen ou sublinhado no nome de usuário.");
        if (r.Password.Length < 8) return Error(400, "A senha precisa ter pelo menos 8 caracteres.");
        if (Access(r.Role, r.AllowedCityIds, out var allowed) is { } refused) return refused;
        users[name] = new Account { Username = name, DisplayName = r.DisplayName.Trim(), Password = r.Password, Role = r.Role, Allowed = allowed };
        return Ok();
    }

    public IResult EditUser(Session s, EditTeamUser r)
    {
        if (r.Username is null || !users.TryGetValue(r.Username, out var a)) return Error(400, "Usuário não encontrado.");
        if (string.IsNullOrWhiteSpace(r.DisplayName)) return Error(400, "Informe o nome do usuário.");
        if (Access(r.Role, r.AllowedCityIds, out var allowed) is { } refused) return refused;
        if (a == s.Account && (!r.Enabled || r.Role != "admin")) return Error(400, "Você não pode remover o próprio acesso de administrador.");
        (a.DisplayName, a.Role, a.Enabled, a.Allowed) = (r.DisplayName.Trim(), r.Role, r.Enabled, allowed);
        a.Since = a.Since.Where(p => a.CanAccess(p.Key)).ToDictionary(StringComparer.Ordinal);
        if (!a.Enabled) Revoke(a);
        return Ok();
    }

    private IResult? Access(string? role, string[]? ids, out string[]? allowed)
    {
        allowed = null;
        if (role is not ("admin" or "operador")) return Error(400, "Escolha o perfil: administrador ou operador.");
        if (role == "admin") return null;
        allowed = (ids ?? []).Distinct(StringComparer.Ordinal).ToArray();
        if (allowed.Length == 0) return Error(400, "Escolha pelo menos uma cidade para o operador.");
        var unknown = allowed.Where(id => City(id) is null).ToArray();
        return unknown.Length > 0 ? Error(400, "Cidade desconhecida: " + string.Join(", ", unknown) + ".") : null;
    }

    public IResult Password(Session s, PasswordChange r)
    {
        var a = s.Account;
        if (!EntryPassword(a, r.OldPassword)) return Error(400, "Confira a senha atual do app.");
        if (r.NewPassword is not { Length: >= 8 }) return Error(400, "A nova senha precisa ter pelo menos 8 caracteres.");
        // A linked account enters with the Central's password, so that is the one that changes.
        if (a.Link == "linked") centrals[a.Central!] = r.NewPassword;
        else a.Password = r.NewPassword;
        Revoke(a);
        return Ok();
    }

    public IResult Panel(Session s) => Results.Json(new PanelSnapshot(
        [.. alerts.Values.Where(x => s.Account.CanAccess(x.City)).Select(x => x.Alert).OrderByDescending(x => x.FirstSeenUtc)],
        [.. history.Where(x => s.Account.CanAccess(x.City)).Select(x => x.Event).Reverse().Take(100)],
        settings));

    public IResult Ack(Session s, AckRequest r)
    {
        var key = alerts.FirstOrDefault(p => p.Value.Alert.Id == r.Id && s.Account.CanAccess(p.Value.City)).Key;
        if (key is null) return Error(400, "Esse alerta já foi encerrado ou não existe.");
        var (city, alert) = alerts[key];
        if (alert.AcknowledgedAtUtc is null) alerts[key] = (city, alert with { AcknowledgedAtUtc = DateTimeOffset.UtcNow });
        return Ok();
    }

    public IResult Settings(MonitorConfiguration r)
    {
        if (r.PollSeconds is < 30 or > 300) return Error(400, "O intervalo de consulta deve ficar entre 30 e 300 segundos.");
        if (r.Confirmations is < 1 or > 5) return Error(400, "As leituras para confirmação devem ficar entre 1 e 5.");
        settings = r;
        return Ok();
    }

    // ---- Central link: states none / pending / linked; every change makes a new revision.

    private static CentralLinkStatus Status(Account a) => new(a.Username, a.Link, a.Central, a.Revision);
    public IResult CentralLink(Session s) => Results.Json(Status(s.Account));
    public IResult CentralLinks() => Results.Json(users.Values.Select(Status).ToArray());

    private bool CentralTaken(string central, Account owner) =>
        (users.TryGetValue(central, out var other) && other != owner) ||
        users.Values.Any(u => u != owner && u.Link != "none" && string.Equals(u.Central, central, StringComparison.OrdinalIgnoreCase));

    public IResult ChangeLink(Session s, string action, CentralLinkChange r)
    {
        var own = action is "link" or "link/remove";
        var a = own ? s.Account : r.Username is null ? null : users.GetValueOrDefault(r.Username);
        if (a is null) return Error(400, "Usuário não encontrado.");
        if (r.Revision != a.Revision) return Error(400, "A situação do vínculo mudou. Clique em Atualizar situação e tente novamente.");
        if (!own && !EntryPassword(s.Account, r.CurrentPassword)) return Error(400, "Confira sua senha atual de administrador.");
        if (own && a.Password != r.CurrentPassword) return Error(400, "Confira a senha atual do app.");
        var central = r.CentralUsername?.Trim() ?? "";
        switch (action)
        {
            case "link":
                if (a.Link == "linked") return Error(400, "Sua conta já está vinculada à Central.");
                if (a.Link == "pending" && !string.Equals(central, a.Central, StringComparison.OrdinalIgnoreCase))
                    return Error(400, "Use o usuário da Central preparado pelo administrador.");
                if (!centrals.TryGetValue(central, out var password) || password != r.CentralPassword)
                    return Error(400, "Não foi possível confirmar o usuário e a senha da Central.");
                if (CentralTaken(central, a)) return Error(400, "Esse usuário da Central já está vinculado a outra conta.");
                (a.Link, a.Central) = ("linked", centrals.Keys.First(k => string.Equals(k, central, StringComparison.OrdinalIgnoreCase)));
                Revoke(a);
                break;
            case "links/prepare":
                if (a.Link == "linked") return Error(400, "Essa conta já está vinculada. Remova o vínculo antes de preparar outro.");
                if (central.Length == 0) return Error(400, "Informe o usuário da Central do colaborador.");
                if (CentralTaken(central, a)) return Error(400, "Esse usuário da Central já está vinculado a outra conta.");
                (a.Link, a.Central) = ("pending", central);
                break;
            default: // link/remove, links/remove
                if (a.Link == "none") return Error(400, own ? "Sua conta não está vinculada." : "Essa conta não tem vínculo com a Central.");
                if (a.Link == "linked" || own) Revoke(a);
                (a.Link, a.Central) = ("none", null);
                break;
        }
        a.Revision = Hex(8);
        return Ok();
    }

    // ---- handoffs: one-use 64-hex codes for the gateway of the city's central (the codes are not kept here).

    public IResult Ticket(Session s, TicketRequest r, bool app)
    {
        var choice = MapAccess.Choices.FirstOrDefault(c => c.Municipality == r.CityId);
        if (choice is null) return Error(400, "Cidade inválida.");
        if (r.Destination is not ("mapa-v5" or "central" or "localizar")) return Error(400, "Destino inválido.");
        if (!s.Account.CanAccess(MapAccess.CityId(choice.Value))) return Error(403, "Sua conta não tem acesso a esta cidade.");
        var gateway = $"https://{new Uri(MapAccess.StartUrlFor(choice.Value)).Host}:{choice.Port}/_acesso/";
        if (app) return Results.Json(new AppGatewayHandoff(Hex(32), gateway + "app-session"));
        var linked = s.Account.Link == "linked";
        return Results.Json(new CentralHandoff(linked, linked ? Hex(32) : null, linked ? gateway + "central" : null));
    }

    public IResult Equipe(EquipeRequest r) =>
        r.ClientState is not { Length: > 0 and <= 256 } || r.CodeChallenge is not { Length: > 0 and <= 256 }
            ? Error(400, "Dados inválidos.")
            : Results.Json(new EquipeHandoff(Hex(32), r.ClientState));

    // ---- stand-in only: events enter from outside through POST /stub/events.

    public IResult Post(StubEvent r)
    {
        var city = City(r.City);
        if (city is null) return Error(400, "Cidade desconhecida.");
        var device = devices.FirstOrDefault(d => d.CityId == city.Id && d.Category == r.Category && d.Id == r.Device);
        if (device is null) return Error(400, "Equipamento desconhecido nesta cidade.");
        if (r.Type is not ("abertura" or "normalizacao")) return Error(400, "O tipo deve ser abertura ou normalizacao.");
        var opening = r.Type == "abertura";
        var now = DateTimeOffset.UtcNow;
        var title = string.IsNullOrWhiteSpace(r.Title) ? (opening ? "Sem comunicação" : "Comunicação restabelecida") : r.Title.Trim();
        var description = string.IsNullOrWhiteSpace(r.Description) ? device.Name : r.Description.Trim();
        var e = new DesktopEvent(Hex(12), now, r.Type, device.Category, r.Kind ?? "comunicacao", title, description, city.Id, city.Name, device.Id);
        feed.Add((++sequence, e));
        history.Add((city.Id, new ServerEvent(e.Id, city.Name, title, description, now, r.Type)));
        var key = $"{city.Id}|{device.Category}|{device.Id}";
        string? alert = null;
        if (!opening) alerts.Remove(key);
        else if (alerts.TryGetValue(key, out var open)) alert = open.Alert.Id;
        else alerts[key] = (city.Id, new ServerAlert(alert = Hex(12), city.Name, title, description, now, null));
        return Results.Json(new { id = e.Id, cursor = sequence.ToString(CultureInfo.InvariantCulture), alertId = alert });
    }
}
