/*
 * Plain records for logging in and for describing desktop events. DesktopEvent's default CityId,
 * "jp/1066", is a key of EquipmentTarget.Cities, so an event that keeps the default passes the
 * city check there.
 */
namespace Drametor.Jp.Desktop;

public sealed record LoginRequest(string Username, string Password, string DeviceName,
    bool AllowManagement = false);

public sealed record LoginResponse(string Token, string Username, string DisplayName, DateTimeOffset ExpiresUtc);

public sealed record DesktopEvent(string Id, DateTimeOffset OccurredUtc, string Type, string Category,
    string Kind, string Title, string Description, string CityId = "jp/1066", string CityName = "Cidade Central",
    string DeviceId = "");
