/*
 * Turns server feed responses into a bounded queue of desktop notices keyed by event id, and
 * checks web addresses before the shell navigates to them or opens an entry page. Each Accept call
 * reads the stored Seen ids, adds notices to Pending, then stores the new Cursor and trims Seen.
 * TargetForEvent later finds a queued or recent notice by id. The access checks feed each other:
 * CanonicalEntry rewrites a host and then relies on AllowsEntry, which first relies on
 * AllowsNavigation.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Drametor.Navigation;

namespace Drametor.Jp.Desktop;

public sealed record Notice(string Id, string Title, string Body, DateTimeOffset ExpiresUtc = default, bool RequiresInteraction = false, EquipmentTarget? Target = null);
public sealed record Diagnostic(string Id, DateTimeOffset ExpiresUtc);

public sealed class ClientState
{
    public string Username { get; set; } = "";
    public string? Cursor { get; set; }
    public List<string> Seen { get; set; } = [];
    public List<Notice> Pending { get; set; } = [];
    public List<string> Recent { get; set; } = [];
    public List<Notice> RecentNotices { get; set; } = [];

    /// <summary>
    /// The username must match the stored one and the id must belong to a notice in Pending or
    /// RecentNotices. Pending is searched first, so its entry wins when both hold the same id. The
    /// result is a new target built from that notice's fields.
    /// </summary>
    public EquipmentTarget? TargetForEvent(string id, string username) =>
        username == Username
        && (Pending.Concat(RecentNotices).FirstOrDefault(n => n.Id == id)?.Target is { } target)
            ? EquipmentTarget.Create(target.City, target.Category, target.DeviceId)
            : null;

    public void Accept(FeedResponse feed)
    {
        var seen = Seen.ToHashSet(StringComparer.Ordinal);
        var previouslySeen = Seen.ToHashSet(StringComparer.Ordinal);
        // An event is fresh when its id was unseen before this call and it occurred at most five
        // minutes before server time. For example, with server time 12:00, an event at 11:54 gets
        // no notice of its own.
        var fresh = feed.Events.Where(e => !seen.Contains(e.Id) && e.OccurredUtc >= feed.ServerTimeUtc.AddMinutes(-5)).ToArray();
        // The local set keeps an id that is repeated within one feed from being added to Seen
        // twice.
        foreach (var e in feed.Events) if (seen.Add(e.Id)) Seen.Add(e.Id);

        // With more than ten fresh events, only nine get their own notice and the rest fold into
        // one summary. For example, 14 fresh events give 9 notices plus a summary reporting 5
        // more.
        foreach (var e in fresh.Take(fresh.Length > 10 ? 9 : 10))
            Enqueue(new($"{e.Id}", $"DRAMETOR · {Clean(e.CityName, 40)} · {Clean(e.Title, 80)}", Clean(e.Description, 240), feed.ServerTimeUtc.AddMinutes(5), e.Type == "abertura", EquipmentTarget.Create(e.CityId, e.Category, e.DeviceId)));
        if (fresh.Length > 10)
            Enqueue(new($"summary-{feed.Cursor}", "DRAMETOR Alertas", $"Mais {fresh.Length - 9} alterações nas cidades selecionadas. Abra o painel para consultar.", feed.ServerTimeUtc.AddMinutes(5), fresh.Skip(9).Any(e => e.Type == "abertura")));
        // Counts older events whose ids were unseen before this call. One such event, or the
        // feed's Gap flag, adds a single history notice keyed by the cursor.
        var missed = feed.Events.Count(e => e.OccurredUtc < feed.ServerTimeUtc.AddMinutes(-5) && !previouslySeen.Contains(e.Id));
        if (feed.Gap || missed > 0) Enqueue(new($"gap-{feed.Cursor}", "DRAMETOR · Histórico disponível", "Houve um intervalo no acompanhamento. Consulte o histórico no painel.", feed.ServerTimeUtc.AddMinutes(5)));
        // A test notice is queued at most once per id, and only while it has not expired at server
        // time.
        if (feed.Test is { } test && test.ExpiresUtc > feed.ServerTimeUtc && seen.Add(test.Id)) { Seen.Add(test.Id); Enqueue(new(test.Id, "DRAMETOR · Teste do aplicativo", $"Teste de aviso persistente. Clique em Ciente para fechar. Código: {Clean(test.Id, 16)}", test.ExpiresUtc, true)); }
        // Only the newest 6000 ids are kept. An id dropped here would count as unseen again.
        Cursor = feed.Cursor; Seen = [.. Seen.TakeLast(6000)];
    }
    /// <summary>
    /// A duplicate id is ignored. The queue is then cut to its last 100 notices, so the oldest are
    /// dropped.
    /// </summary>
    private void Enqueue(Notice notice) { if (Pending.All(n => n.Id != notice.Id)) Pending.Add(notice); Pending = [.. Pending.TakeLast(100)]; }

    /// <summary>
    /// Control characters are removed before truncation, so the length counts only the characters
    /// kept. Null becomes empty.
    /// </summary>
    public static string Clean(string? value, int length) => new([.. (value ?? "").Where(c => !char.IsControl(c)).Take(length)]);
    /// <summary>
    /// Takes the first 16 hex characters, or 64 bits, of the SHA-256 hash of the id's UTF-8 bytes.
    /// </summary>
    public static string Tag(string id) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).Substring(0, 16);
}

public sealed record FeedResponse(string Cursor, bool Gap, bool HasMore, string OriginStatus, DateTimeOffset? LastSuccessUtc, DateTimeOffset ServerTimeUtc, DesktopEvent[] Events, Diagnostic? Test);

public static class EquipeAccess
{
    public const string Origin = "https://equipe.servicos.example";
    public static bool AllowsNavigation(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        // Only the scheme, host, port and user info are checked here. Path and query are left to
        // AllowsEntry.
        if (uri.Scheme != "https" || uri.Host != "equipe.servicos.example" || uri.Port != 443 || uri.UserInfo.Length != 0) return false;
        return true;
    }

    public static string? CanonicalEntry(string? value, MapCentral central)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return null;
        // Either host is accepted, but the result is rebuilt on Origin with the same path, query
        // and fragment, then validated again.
        bool allowedHost = uri.Scheme == "https" && uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Host is "203.0.113.21" or "equipe.servicos.example";
        if (!allowedHost) return null;
        var canonical = Origin + uri.PathAndQuery + uri.Fragment;
        return AllowsEntry(canonical, central) ? canonical : null;
    }
    public static bool AllowsEntry(string? value, MapCentral central)
    {
        if (!AllowsNavigation(value) || central is MapCentral.None) return false;
        var uri = new Uri(value!);
        // The query must hold exactly three name=value pairs with unique names and decodable
        // values.
        if (uri.AbsolutePath != "/central-drametor/nova-ocorrencia" || uri.Fragment.Length != 0) return false;
        var raw = uri.Query.TrimStart('?').Split('&');
        if (raw.Length != 3) return false;
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in raw)
        {
            var pieces = part.Split('=', 2);
            if (pieces.Length != 2) return false;
            try { if (!parameters.TryAdd(pieces[0], Uri.UnescapeDataString(pieces[1]))) return false; }
            catch (UriFormatException) { return false; }
        }
        // The prefeitura value must equal the selected central's municipality number written in
        // invariant culture. The controlador value must be 1–64 characters and start with a letter
        // or digit.
        if (parameters.GetValueOrDefault("origem") != "154") return false;
        if (parameters.GetValueOrDefault("prefeitura") != MapAccess.Choices.First(c => c.Value == central).Municipality.ToString(CultureInfo.InvariantCulture)) return false;
        return Regex.IsMatch(parameters.GetValueOrDefault("controlador", ""), @"\A[A-Za-z0-9][A-Za-z0-9_.:-]{0,63}\z", RegexOptions.CultureInvariant);
    }
}
