/*
 * Immutable alert record with a first-seen time and an optional acknowledgement time.
 */
namespace Drametor.Jp.Desktop;

public sealed record ServerAlert(
    string Id,
    string CityName,
    string Title,
    string Description,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset? AcknowledgedAtUtc);
