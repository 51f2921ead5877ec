/*
 * Checks whether a string is exactly the app's launch URL: the scheme and host must match, and
 * there can be no user info, explicit port, path, query or fragment.
 */
namespace Drametor.Jp.Desktop;

public static class AppLaunch
{
    public const string Scheme = "zalrivex-drametor";
    public const string Url = "zalrivex-drametor://abrir";

    public static bool IsAllowed(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme == Scheme &&
        uri.Host == "abrir" &&
        uri.UserInfo.Length == 0 &&
        uri.IsDefaultPort is true &&
        uri.AbsolutePath is "" or "/" &&
        uri.Query.Length == 0 &&
        uri.Fragment.Length == 0;
}
