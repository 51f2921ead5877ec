/*
 * Builds and parses references to a controller or camera in one of a fixed set of cities. Create
 * checks the city, category and device id, and returns null if any check fails. Fragment encodes
 * the three values, GatewayUrl places them after the '#', and Activation adds the "action=map&"
 * prefix. FromActivation reverses Activation and sends the decoded values back through Create, so
 * parsed input passes the same checks.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Drametor.Navigation;

public sealed record EquipmentTarget(string City, string Category, string DeviceId)
{
    /// <summary>
    /// Maps each accepted city key to the port that GatewayUrl puts in the URL. The ordinal
    /// comparer makes keys case-sensitive.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> Cities =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["jp/1066"] = 18443, ["154/1073"] = 18444, ["154/1065"] = 18445, ["154/1068"] = 18446,
            ["154/1064"] = 18447, ["154/1067"] = 18448, ["154/45"] = 18449, ["154/1071"] = 18450,
            ["154/1063"] = 18451, ["154/46"] = 18452, ["154/1072"] = 18453
        };

    /// <summary>
    /// Camera ids must be 1 to 10 ASCII digits that parse to a positive int. For example, "42"
    /// passes, while "0" and "9999999999" fail because TryParse returns false on overflow.
    /// Controller ids may be any 1 to 64 characters from letters, digits and "_.:-".
    /// </summary>
    public static EquipmentTarget? Create(string? city, string? category, string? id) =>
        city is not null && Cities.ContainsKey(city) &&
        (category == "controlador" || category == "camera") &&
        id is { Length: >= 1 and <= 64 } && Regex.IsMatch(id, @"\A[A-Za-z0-9_.:-]+\z",
            RegexOptions.CultureInvariant) &&
        (category != "camera" || (id.All(char.IsAsciiDigit) && id.Length <= 10 &&
            int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0)) ?
        new EquipmentTarget(city, category, id) : null;

    /// <summary>
    /// Category is left unescaped because Create only admits two all-letter values.
    /// </summary>
    public string Fragment =>
        $"v=1&cidade={Uri.EscapeDataString(City)}&tipo={Category}" +
        $"&equipamento={Uri.EscapeDataString(DeviceId)}";

    /// <summary>
    /// Indexing assumes City is a key of Cities, which Create guarantees. A target built with the
    /// public constructor and an unknown city throws KeyNotFoundException here.
    /// </summary>
    public string GatewayUrl => $"https://drametor.zalrivex.com.br:{Cities[City]}/_acesso/localizar#{Fragment}";

    public string Activation => "action=map&" + Fragment;

    public static EquipmentTarget? FromActivation(string? value)
    {
        if (value is null || value.Length > 256 || !value.StartsWith("action=map&", StringComparison.Ordinal))
        {
            return null;
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // 11 is the length of "action=map&".
            foreach (var pair in value[11..].Split('&'))
            {
                var kv = pair.Split('=');
                // A pair without exactly one '=' or a repeated key rejects the whole value. An
                // encoded '=' inside a value arrives as %3D and does not split.
                if (kv.Length != 2 || !values.TryAdd(kv[0], Uri.UnescapeDataString(kv[1])))
                {
                    return null;
                }
            }
        }
        catch (UriFormatException)
        {
            return null;
        }

        // Exactly four keys are required, so an extra key also rejects the value. A string
        // produced by Activation yields v, cidade, tipo and equipamento.
        return values.Count == 4 && values.GetValueOrDefault("v") == "1"
            ? Create(values.GetValueOrDefault("cidade"), values.GetValueOrDefault("tipo"),
                values.GetValueOrDefault("equipamento"))
            : null;
    }
}
