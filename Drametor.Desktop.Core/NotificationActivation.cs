/*
 * Builds and parses notification activation strings. A notice with a target and a valid id opens
 * its equipment event, and any other notice opens alerts. OpensApp also accepts the view action.
 */
namespace Drametor.Jp.Desktop;

public static class NotificationActivation
{
    public const string OpenAlerts = "action=alerts";

    public static string ForNotice(Notice notice) =>
        notice.Target is null || EventId("action=equipment&event=" + notice.Id) is null
            ? OpenAlerts : "action=equipment&event=" + notice.Id;

    public static string? EventId(string? value)
    {
        const string prefix = "action=equipment&event=";
        if (value is null || !value.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }

        var id = value[prefix.Length..];
        // The id must be 1 to 128 ASCII letters, digits, '-' or '_', so "ab_1" passes and ""
        // fails.
        return id.Length is > 0 and <= 128 &&
            id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? id : null;
    }

    public static bool OpensApp(string? value) =>
        value is OpenAlerts or "action=view" || EventId(value) is not null;
}
