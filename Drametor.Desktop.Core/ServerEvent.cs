/*
 * Immutable event record with its occurrence time and a type string.
 */
namespace Drametor.Jp.Desktop;

public sealed record ServerEvent(
    string Id,
    string CityName,
    string Title,
    string Description,
    DateTimeOffset OccurredUtc,
    string Type);
