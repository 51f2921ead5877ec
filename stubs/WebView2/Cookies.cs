// Stand-in for Microsoft WebView2 (no renderer, no script engine, no network), written for DRAMETOR.
// Cookies live in memory, one jar per user-data folder (full path), shared by every environment and
// control opened on that folder in this process; nothing is written to disk.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Cookie
{
    private DateTime expires = DateTime.MinValue;

    internal CoreWebView2Cookie(string name, string value, string domain, string path)
    {
        Name = name;
        Value = value ?? "";
        Domain = domain ?? "";
        Path = string.IsNullOrEmpty(path) ? "/" : path;
    }

    public string Name { get; }
    public string Value { get; set; }
    public string Domain { get; }
    public string Path { get; }

    // A session cookie until Expires is set.
    public DateTime Expires
    {
        get => expires;
        set
        {
            expires = value;
            IsSession = false;
        }
    }

    /// <summary>
    /// IsSession is internal here, whereas WebView2's cookie exposes it publicly; this cookie also
    /// lacks the IsHttpOnly, IsSecure and SameSite properties that the WebView2 cookie has.
    /// </summary>
    internal bool IsSession { get; private set; } = true;

    internal bool Expired => !IsSession && Expires.ToUniversalTime() <= DateTime.UtcNow;

    internal bool SameKey(CoreWebView2Cookie other) =>
        string.Equals(Name, other.Name, StringComparison.Ordinal)
        && string.Equals(Domain.TrimStart('.'), other.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase)
        && string.Equals(Path, other.Path, StringComparison.Ordinal);

    internal CoreWebView2Cookie Copy()
    {
        var copy = new CoreWebView2Cookie(Name, Value, Domain, Path);
        if (!IsSession)
        {
            copy.Expires = Expires;
        }
        return copy;
    }

    // Domain: the host itself or a parent domain of it. Path: RFC 6265 path-match (a prefix ending at "/").
    internal bool Matches(string host, string path)
    {
        var domain = Domain.TrimStart('.');
        if (domain.Length == 0
            || !(string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        return path == Path
            || (path.StartsWith(Path, StringComparison.Ordinal)
                && (Path.EndsWith("/", StringComparison.Ordinal) || path[Path.Length] == '/'));
    }
}

public class CoreWebView2CookieManager
{
    private static readonly Dictionary<string, List<CoreWebView2Cookie>> Jars = new(StringComparer.Ordinal);
    private readonly string folder;

    internal CoreWebView2CookieManager(string folder) => this.folder = folder;

    public CoreWebView2Cookie CreateCookie(string name, string value, string Domain, string Path)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("A cookie name is required.", nameof(name));
        }
        return new CoreWebView2Cookie(name, value, Domain, Path);
    }

    public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
    {
        if (cookie is null)
        {
            throw new ArgumentNullException(nameof(cookie));
        }
        lock (Jars)
        {
            var jar = Jar(folder);
            jar.RemoveAll(stored => stored.SameKey(cookie));
            if (!cookie.Expired)
            {
                jar.Add(cookie.Copy());
            }
        }
    }

    // Cookies for the uri's host and path; every cookie of the profile when uri is null or empty.
    public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
    {
        string host = null;
        var path = "/";
        if (!string.IsNullOrEmpty(uri))
        {
            if (!CoreWebView2.TryParseAbsolute(uri, out var target))
            {
                throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            }
            host = target.Host;
            path = string.IsNullOrEmpty(target.AbsolutePath) ? "/" : target.AbsolutePath;
        }
        List<CoreWebView2Cookie> found;
        lock (Jars)
        {
            var jar = Jar(folder);
            jar.RemoveAll(cookie => cookie.Expired);
            found = jar
                .Where(cookie => host is null || cookie.Matches(host, path))
                .OrderByDescending(cookie => cookie.Path.Length)
                .Select(cookie => cookie.Copy())
                .ToList();
        }
        await Task.Yield();
        return found;
    }

    internal static void Clear(string folder)
    {
        lock (Jars)
        {
            Jars.Remove(folder);
        }
    }

    private static List<CoreWebView2Cookie> Jar(string folder)
    {
        if (!Jars.TryGetValue(folder, out var jar))
        {
            Jars[folder] = jar = [];
        }
        return jar;
    }
}
