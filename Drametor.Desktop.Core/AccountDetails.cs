/*
 * Holds an account's identity and role, and decides which cities it may access.
 */
namespace Drametor.Jp.Desktop;

public sealed record AccountDetails(string Username, string DisplayName, string Role, string[]? AllowedCityIds, bool ManagementAllowed = true)
{
    public bool IsAdmin => Role == "admin";
    /// <summary>
    /// A null city list means no restriction, and matching is ordinal, so letter case must agree
    /// exactly.
    /// </summary>
    public bool CanAccess(string city) => IsAdmin || AllowedCityIds is null || AllowedCityIds.Contains(city, StringComparer.Ordinal);
}
