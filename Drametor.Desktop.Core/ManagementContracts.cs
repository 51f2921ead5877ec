/*
 * Immutable records carry team users, city options and notification preferences, plus request
 * shapes for creating or editing a user, choosing preferences and changing a password; a mutable
 * class holds monitor settings with defaults.
 */
using System;
using System.Collections.Generic;

namespace Drametor.Jp.Desktop;

public sealed record TeamUser(
    string Username,
    string DisplayName,
    string Role,
    bool Enabled,
    string[] AllowedCityIds)
{
    /// <summary>
    /// True only when Role is exactly "admin"; string equality is ordinal and case-sensitive, so
    /// "Admin" is not an admin.
    /// </summary>
    public bool IsAdmin => Role == "admin";
}

public sealed record CityOption(string Id, string Name);

public sealed record NotificationPreferences(
    Dictionary<string, DateTimeOffset> CitiesSinceUtc,
    bool SendRecoveries);

public sealed record CityOptions(CityOption[] Cities, NotificationPreferences Preferences);

/// <summary>
/// Unlike EditTeamUser, this carries a Password but no Enabled flag.
/// </summary>
public sealed record CreateTeamUser(
    string Username,
    string DisplayName,
    string Password,
    string Role,
    string[] AllowedCityIds);

public sealed record EditTeamUser(
    string Username,
    string DisplayName,
    string Role,
    bool Enabled,
    string[] AllowedCityIds);

public sealed record PreferenceSelection(string[] CityIds, bool SendRecoveries);

public sealed record PasswordChange(string OldPassword, string NewPassword);

public sealed class MonitorConfiguration
{
    public int PollSeconds { get; set; } = 60;
    public int Confirmations { get; set; } = 2;
    public bool AlertControllers { get; set; } = true;
    public bool AlertCameras { get; set; } = true;
    /// <summary>
    /// AlertDoors defaults to false, while every other alert flag defaults to true.
    /// </summary>
    public bool AlertDoors { get; set; }
    public bool AlertFaults { get; set; } = true;
    public bool SendRecoveries { get; set; } = true;
}
