/*
 * Checks which remote centrals a user may open and builds their login addresses, then vets browser
 * navigations and downloads against the selected central. Choices is the shared table: each lookup
 * finds a central's entry by Value, and that entry's Port is part of every built address and every
 * allowed address. AllowsNavigation is the base check that the map, programming, central and
 * download checks all build on, each adding its own path rules.
 */
namespace Drametor.Jp.Desktop;

public static class MapAccess
{
    public const string StartUrl =
        "https://drametor.zalrivex.com.br:18443/_acesso/login?destino=mapa-v5";

    /// <summary>
    /// The central must appear in Choices. Administrators may open any listed central, others never
    /// JoaoPessoa. A null allowedCityIds places no limit, otherwise CityId must be in it by ordinal
    /// match, e.g. Aracaju needs "154/1064".
    /// </summary>
    public static bool CanOpenCentral(MapCentral central, bool administrator, string[]? allowedCityIds) =>
        Choices.Any(choice => choice.Value == central) &&
        (administrator || (central != MapCentral.JoaoPessoa &&
            (allowedCityIds is null || allowedCityIds.Contains(CityId(central), StringComparer.Ordinal))));

    /// <summary>
    /// Prefix "jp" for JoaoPessoa, else "154", then the municipality number, e.g. Gravatai gives
    /// "154/1068"; an unlisted central makes First throw.
    /// </summary>
    public static string CityId(MapCentral central)
    {
        var choice = Choices.First(c => c.Value == central);
        return (central == MapCentral.JoaoPessoa ? "jp" : "154") + "/" + choice.Municipality;
    }

    /// <summary>
    /// Only the port changes between centrals, e.g. Igarape uses 18448; an unlisted central throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string StartUrlFor(MapCentral central) =>
        "https://drametor.zalrivex.com.br:" +
        (Choices.FirstOrDefault(choice => choice.Value == central) ??
            throw new ArgumentOutOfRangeException(nameof(central))).Port +
        "/_acesso/login?destino=mapa-v5";

    /// <summary>
    /// Same port lookup as StartUrlFor, but the login sends the user to the central page instead of
    /// the map.
    /// </summary>
    public static string CentralUrlFor(MapCentral central) =>
        "https://drametor.zalrivex.com.br:" +
        (Choices.FirstOrDefault(choice => choice.Value == central) ??
            throw new ArgumentOutOfRangeException(nameof(central))).Port +
        "/_acesso/login?destino=central";

    public static bool AllowsNavigation(
        string value,
        MapCentral central = MapCentral.JoaoPessoa)
    {
        // An unparsable value, a scheme other than HTTPS or another host fails here. For an
        // unlisted central, Port is null, so the port test fails too.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            string.Equals(uri.IdnHost, "drametor.zalrivex.com.br", StringComparison.OrdinalIgnoreCase) &&
            uri.Port == Choices.FirstOrDefault(choice => choice.Value == central)?.Port)
        {
            // Addresses that carry user info are refused even when host and port match.
            return uri.UserInfo.Length == 0;
        }

        return false;
    }

    /// <summary>
    /// Only JoaoPessoa allows downloads. Percent signs, backslashes, "/./", "/../", queries and
    /// fragments are refused before CentralArchive.TryFileName judges the path.
    /// </summary>
    public static bool AllowsDownload(string value, MapCentral central) =>
        central == MapCentral.JoaoPessoa && AllowsNavigation(value, central) &&
        value is not null && !value.Contains('%') && !value.Contains('\\') &&
        !value.Contains("/../", StringComparison.Ordinal) &&
        !value.Contains("/./", StringComparison.Ordinal) &&
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
        Drametor.Downloads.CentralArchive.TryFileName(uri.AbsolutePath, out _);

    /// <summary>
    /// The path test ignores case; query and fragment are not checked.
    /// </summary>
    public static bool IsMapDocument(string value, MapCentral central) =>
        AllowsNavigation(value, central) &&
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.AbsolutePath.Equals("/DRAMETOR/MapaV5.aspx", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Passes only when moving from the map page to one of three programming pages of the same
    /// central.
    /// </summary>
    public static bool RetainsMapForNavigation(
        string current,
        string destination,
        MapCentral central) =>
        IsMapDocument(current, central) && IsCentralDocument(destination, central) &&
        Uri.TryCreate(destination, UriKind.Absolute, out var uri) &&
        new[]
        {
            "/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx",
            "/DRAMETOR/Scoot/DadosProgramacaoControlador/Default.aspx",
            "/DRAMETOR/Scoot/ProgramacaoRelatorioControlador/Default.aspx"
        }.Contains(uri.AbsolutePath, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a map address for this central, so only the value is judged. First throws for an
    /// unlisted central.
    /// </summary>
    public static bool IsProgrammingDocument(string value, MapCentral central) =>
        RetainsMapForNavigation("https://drametor.zalrivex.com.br:" +
                (Choices.First(choice => choice.Value == central).Port) + "/DRAMETOR/MapaV5.aspx",
            value, central);

    /// <summary>
    /// The retained map and programming page must be a valid pair, and the return address must be
    /// the bare map page with no query or fragment.
    /// </summary>
    public static bool ReturnsToRetainedMap(
        string programming,
        string destination,
        string retainedMap,
        MapCentral central) =>
        RetainsMapForNavigation(retainedMap, programming, central) &&
        IsMapDocument(destination, central) &&
        Uri.TryCreate(destination, UriKind.Absolute, out var uri) &&
        uri.Query.Length == 0 && uri.Fragment.Length == 0;

    /// <summary>
    /// Any page under /DRAMETOR/ except the two map pages and any Login.aspx.
    /// </summary>
    public static bool IsCentralDocument(string value, MapCentral central) =>
        AllowsNavigation(value, central) &&
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.AbsolutePath.StartsWith("/DRAMETOR/", StringComparison.OrdinalIgnoreCase) &&
        !uri.AbsolutePath.Equals("/DRAMETOR/MapaV5.aspx", StringComparison.OrdinalIgnoreCase) &&
        !uri.AbsolutePath.Equals("/DRAMETOR/MapaV3.aspx", StringComparison.OrdinalIgnoreCase) &&
        !uri.AbsolutePath.EndsWith("/Login.aspx", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each port is unique, so AllowsNavigation ties an address to exactly one central.
    /// </summary>
    public static IReadOnlyList<MapCentralChoice> Choices { get; } = Array.AsReadOnly(
    [
        new MapCentralChoice(MapCentral.JoaoPessoa, 1066, "João Pessoa", 18443),
        new MapCentralChoice(MapCentral.JaraguaDoSul, 1073, "Jaraguá do Sul", 18444),
        new MapCentralChoice(MapCentral.Sertaozinho, 1065, "Sertãozinho - SP", 18445),
        new MapCentralChoice(MapCentral.Gravatai, 1068, "Gravataí - RS", 18446),
        new MapCentralChoice(MapCentral.Aracaju, 1064, "Aracaju - SE", 18447),
        new MapCentralChoice(MapCentral.Igarape, 1067, "Igarapé - MG", 18448),
        new MapCentralChoice(MapCentral.LagoaVermelha, 45, "Lagoa Vermelha - RS", 18449),
        new MapCentralChoice(MapCentral.Medianeira, 1071, "Medianeira - PR", 18450),
        new MapCentralChoice(MapCentral.PilarDoSul, 1063, "Pilar do Sul - SP", 18451),
        new MapCentralChoice(MapCentral.Zalrivex, 46, "Zalrivex", 18452),
        new MapCentralChoice(MapCentral.Municipio1072, 1072,
            "Município 1072 (sem nome cadastrado)", 18453)
    ]);
}

public sealed record MapCentralChoice(
    MapCentral Value,
    int Municipality,
    string Label,
    int Port);
