// Stand-in for Microsoft WebView2 (no renderer, no script engine, no network), written for DRAMETOR.
// The environment only names the user-data folder (whose cookies it keeps) and builds requests and responses.

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

    internal string UserDataFolder { get; }

    public string BrowserVersionString => "0.0.0.0 (stand-in: no renderer)";

    public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
    {
        var folder = Path.GetFullPath(userDataFolder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        Directory.CreateDirectory(folder);
        await Task.Yield();
        return new CoreWebView2Environment(folder);
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(
        Stream Content, int StatusCode, string ReasonPhrase, string Headers) =>
        new(Content, StatusCode, ReasonPhrase ?? "", HeaderList.Parse(Headers));

    public CoreWebView2WebResourceRequest CreateWebResourceRequest(
        string uri, string Method, Stream postData, string Headers) =>
        new(uri, string.IsNullOrEmpty(Method) ? "GET" : Method, postData,
            new CoreWebView2HttpRequestHeaders(HeaderList.Parse(Headers)));
}
