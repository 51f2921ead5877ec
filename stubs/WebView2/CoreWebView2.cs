// Stand-in for Microsoft WebView2 (no renderer, no script engine, no network), written for DRAMETOR.
// Navigations are real state machines (ids, NavigationStarting, cancel, redirects, completion), but the
// only documents are the responses WebResourceRequested handlers supply; nothing is fetched or run.
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private const int MaxRedirects = 20;
    private static readonly Regex Scheme = new("^[A-Za-z][A-Za-z0-9+.-]*:", RegexOptions.CultureInvariant);

    private readonly WebView2Control owner;
    private readonly SynchronizationContext context;
    private readonly List<ResourceFilter> filters = [];
    private ulong lastNavigationId;
    private Navigation pending;
    private bool closed;

    internal CoreWebView2(WebView2Control owner, CoreWebView2Environment environment, SynchronizationContext context)
    {
        this.owner = owner;
        this.context = context;
        Environment = environment;
        Profile = new CoreWebView2Profile(environment.UserDataFolder);
        CookieManager = new CoreWebView2CookieManager(environment.UserDataFolder);
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Profile Profile { get; }
    public CoreWebView2CookieManager CookieManager { get; }
    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

    // Never raised here: there are no frames, pages, permissions, downloads, servers or browser processes.
#pragma warning disable CS0067
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2BasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;
    public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore CS0067

    // What the control paints: the text of the last document, or that the last navigation failed.
    internal string DocumentText { get; private set; }
    internal bool DocumentFailed { get; private set; }
    internal bool Suspended { get; private set; }

    public void Navigate(string uri)
    {
        var target = Normalize(uri);
        if (closed)
        {
            return;
        }
        Begin(target, "GET", null, new HeaderList());
    }

    public void NavigateWithWebResourceRequest(CoreWebView2WebResourceRequest Request)
    {
        if (Request is null)
        {
            throw new ArgumentNullException(nameof(Request));
        }
        var target = Normalize(Request.Uri);
        if (closed)
        {
            return;
        }
        byte[] body = null;
        if (Request.Content is { } content)
        {
            using var copy = new MemoryStream();
            content.CopyTo(copy);
            body = copy.ToArray();
        }
        Begin(target, string.IsNullOrEmpty(Request.Method) ? "GET" : Request.Method.ToUpperInvariant(),
            body, Request.Headers.List.Copy());
    }

    public void Stop() => EndPending();

    public void Resume() => Suspended = false;

    public async Task<bool> TrySuspendAsync()
    {
        await Task.Yield();
        if (closed)
        {
            return false;
        }
        Suspended = true;
        return true;
    }

    public void AddWebResourceRequestedFilter(
        string uri, CoreWebView2WebResourceContext ResourceContext,
        CoreWebView2WebResourceRequestSourceKinds RequestSourceKinds)
    {
        if (uri is null)
        {
            throw new ArgumentNullException(nameof(uri));
        }
        var pattern = "^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        filters.Add(new ResourceFilter(
            new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline),
            ResourceContext, RequestSourceKinds));
    }

    /// <summary>
    /// Unlike the real control, which runs the script in the page and returns its result as JSON,
    /// this stub ignores javaScript, writes a notice to standard error and always yields the JSON
    /// text null.
    /// </summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        Console.Error.WriteLine(
            "WebView2 stand-in: no script engine here; ExecuteScriptAsync ran nothing and returns null.");
        await Task.Yield();
        return "null";
    }

    /// <summary>
    /// Unlike the real control, which captures the rendered web page, this draws the WinForms
    /// control itself at its client size, at least 1 by 1 pixel, so the image holds only what the
    /// control paints for DocumentText or the failure state.
    /// </summary>
    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        if (imageStream is null)
        {
            throw new ArgumentNullException(nameof(imageStream));
        }
        await Task.Yield();
        var size = owner.ClientSize;
        using var bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
        owner.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg
            ? ImageFormat.Jpeg
            : ImageFormat.Png);
    }

    // Called by the control when it is disposed: nothing is raised afterwards.
    internal void Close()
    {
        closed = true;
        if (pending is { } old)
        {
            pending = null;
            old.Waiting?.Abandon();
        }
    }

    internal static bool TryParseAbsolute(string value, out Uri uri)
    {
        uri = null;
        // Mono takes "/path" for an absolute file URI; a scheme is required here.
        return value is not null && Scheme.IsMatch(value) && Uri.TryCreate(value, UriKind.Absolute, out uri);
    }

    private void Begin(string uri, string method, byte[] body, HeaderList headers)
    {
        EndPending();
        if (method == "GET" && body is null && IsSameDocument(uri))
        {
            Post(() =>
            {
                if (Source == uri)
                {
                    return;
                }
                Source = uri;
                owner.Invalidate();
                Raise(SourceChanged, new CoreWebView2SourceChangedEventArgs(false), nameof(SourceChanged));
            });
            return;
        }
        var navigation = new Navigation(++lastNavigationId, uri, method, body, headers);
        pending = navigation;
        Post(() => _ = RunAsync(navigation));
    }

    // Ends the pending navigation; one whose NavigationStarting was already raised completes as cancelled.
    private void EndPending()
    {
        if (pending is not { } old)
        {
            return;
        }
        pending = null;
        old.Waiting?.Abandon();
        if (old.Started)
        {
            Post(() => RaiseCompleted(old.Id, false, 0, CoreWebView2WebErrorStatus.OperationCanceled));
        }
    }

    private bool IsSameDocument(string uri)
    {
        var fragment = uri.IndexOf('#');
        if (fragment < 0)
        {
            return false;
        }
        var current = Source.IndexOf('#');
        var currentDocument = current < 0 ? Source : Source.Substring(0, current);
        return !Source.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            && string.Equals(currentDocument, uri.Substring(0, fragment), StringComparison.Ordinal);
    }

    private bool Current(Navigation navigation) => !closed && ReferenceEquals(pending, navigation);

    private async Task RunAsync(Navigation navigation)
    {
        try
        {
            while (true)
            {
                if (!Current(navigation))
                {
                    return;
                }
                navigation.Started = true;
                var starting = new CoreWebView2NavigationStartingEventArgs(navigation.Uri, navigation.Id);
                Raise(NavigationStarting, starting, nameof(NavigationStarting));
                if (!Current(navigation))
                {
                    return;
                }
                if (starting.Cancel)
                {
                    pending = null;
                    Post(() => RaiseCompleted(navigation.Id, false, 0, CoreWebView2WebErrorStatus.OperationCanceled));
                    return;
                }

                var requestUri = WithoutFragment(navigation.Uri);
                if (requestUri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty local document: no request, nothing to intercept.
                    Commit(navigation, "", 0, true, CoreWebView2WebErrorStatus.Unknown);
                    return;
                }
                CoreWebView2WebResourceResponse response = null;
                if (Intercepted(requestUri))
                {
                    var request = new CoreWebView2WebResourceRequest(
                        requestUri,
                        navigation.Method,
                        navigation.Body is null ? null : new MemoryStream(navigation.Body, false),
                        new CoreWebView2HttpRequestHeaders(navigation.Headers.Copy()));
                    var requested = new CoreWebView2WebResourceRequestedEventArgs(
                        request, CoreWebView2WebResourceContext.Document);
                    navigation.Waiting = requested;
                    Raise(WebResourceRequested, requested, nameof(WebResourceRequested));
                    requested.HandlersReturned();
                    await requested.Settled.ConfigureAwait(false);
                    await new UiThread(context);
                    navigation.Waiting = null;
                    if (!Current(navigation))
                    {
                        return;
                    }
                    response = requested.Response;
                    navigation.Headers = request.Headers.List.Copy();
                }

                // Unlike the real control, which would fetch the address from the network or disk,
                // a navigation that no WebResourceRequested handler answers with a response fails
                // here with CannotConnect, so only intercepted document requests can give a page.
                if (response is null)
                {
                    Commit(navigation, null, 0, false, CoreWebView2WebErrorStatus.CannotConnect);
                    return;
                }

                var status = response.StatusCode;
                if (status is >= 300 and < 400 && response.Headers.Get("Location") is { } location)
                {
                    var next = Redirect(navigation.Uri, location);
                    if (next is null || ++navigation.Redirects > MaxRedirects)
                    {
                        Commit(navigation, null, 0, false, CoreWebView2WebErrorStatus.RedirectFailed);
                        return;
                    }
                    if ((status is 301 or 302 && navigation.Method == "POST")
                        || (status == 303 && navigation.Method != "HEAD"))
                    {
                        navigation.Method = "GET";
                        navigation.Body = null;
                        foreach (var name in navigation.Headers.Names)
                        {
                            if (name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                            {
                                navigation.Headers.Remove(name);
                            }
                        }
                    }
                    navigation.Uri = next;
                    continue;
                }

                var text = await ReadTextAsync(response.Content).ConfigureAwait(false);
                await new UiThread(context);
                if (!Current(navigation))
                {
                    return;
                }
                Commit(navigation, text, status, status is >= 200 and < 300, CoreWebView2WebErrorStatus.Unknown);
                return;
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("WebView2 stand-in: navigation " + navigation.Id + " failed: " + error.Message);
            if (Current(navigation))
            {
                Commit(navigation, null, 0, false, CoreWebView2WebErrorStatus.Unknown);
            }
        }
    }

    // The document (or the error page) becomes current: Source, SourceChanged, then NavigationCompleted.
    private void Commit(
        Navigation navigation, string text, int status, bool success, CoreWebView2WebErrorStatus error)
    {
        pending = null;
        DocumentText = success ? text : null;
        DocumentFailed = !success;
        var changed = !string.Equals(Source, navigation.Uri, StringComparison.Ordinal);
        Source = navigation.Uri;
        owner.Invalidate();
        if (changed)
        {
            Raise(SourceChanged, new CoreWebView2SourceChangedEventArgs(true), nameof(SourceChanged));
        }
        Post(() => RaiseCompleted(navigation.Id, success, status, error));
    }

    private void RaiseCompleted(ulong id, bool success, int status, CoreWebView2WebErrorStatus error) =>
        Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(id, success, status, error),
            nameof(NavigationCompleted));

    /// <summary>
    /// Only top-level navigations make requests in this stub, so a filter applies only with context
    /// All or Document and kinds that include Document; the real control also raises the event for
    /// scripts, images and other subresources.
    /// </summary>
    private bool Intercepted(string requestUri) =>
        filters.Any(filter =>
            (filter.Context is CoreWebView2WebResourceContext.All or CoreWebView2WebResourceContext.Document)
            && (filter.Kinds & CoreWebView2WebResourceRequestSourceKinds.Document) != 0
            && filter.Pattern.IsMatch(requestUri));

    // Every handler in registration order; like the real control, a handler's exception does not reach the app.
    private void Raise<T>(EventHandler<T> handlers, T args, string name)
    {
        if (handlers is null)
        {
            return;
        }
        foreach (EventHandler<T> handler in handlers.GetInvocationList())
        {
            if (closed)
            {
                return;
            }
            try
            {
                handler(this, args);
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("WebView2 stand-in: a " + name + " handler threw " + error.GetType().Name
                    + ": " + error.Message);
            }
        }
    }

    private void Post(Action action) =>
        context.Post(_ =>
        {
            if (!closed)
            {
                action();
            }
        }, null);

    /// <summary>
    /// The body is read as UTF-8, or as whatever a byte-order mark names; the response's
    /// Content-Type charset is not consulted, unlike a browser decoding the page.
    /// </summary>
    private static async Task<string> ReadTextAsync(Stream content)
    {
        if (content is null)
        {
            return "";
        }
        if (content.CanSeek)
        {
            content.Position = 0;
        }
        using var reader = new StreamReader(content, Encoding.UTF8, true, 4096, true);
        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }

    private static string Normalize(string uri)
    {
        if (!TryParseAbsolute(uri, out var target))
        {
            throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
        }
        if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
        {
            return uri;
        }
        // Like the browser: scheme and host in lower case, no default port, "/" for an empty path; the
        // rest of the text stays as written.
        var start = uri.IndexOf("//", StringComparison.Ordinal) + 2;
        if (start < 2)
        {
            return target.AbsoluteUri;
        }
        var end = uri.IndexOfAny(['/', '?', '#'], start);
        var rest = end < 0 ? "" : uri.Substring(end);
        if (!rest.StartsWith("/", StringComparison.Ordinal))
        {
            rest = "/" + rest;
        }
        var authority = (target.UserInfo.Length > 0 ? target.UserInfo + "@" : "")
            + target.Host
            + (target.IsDefaultPort ? "" : ":" + target.Port);
        return target.Scheme + "://" + authority + rest.Replace(" ", "%20");
    }

    private static string WithoutFragment(string uri)
    {
        var fragment = uri.IndexOf('#');
        return fragment < 0 ? uri : uri.Substring(0, fragment);
    }

    // The Location resolved against the request; a Location without a fragment keeps the request's one.
    private static string Redirect(string from, string location)
    {
        try
        {
            string next;
            if (TryParseAbsolute(location, out _))
            {
                next = Normalize(location);
            }
            else
            {
                next = Normalize(new Uri(new Uri(WithoutFragment(from)), location).AbsoluteUri);
            }
            var fragment = from.IndexOf('#');
            if (fragment >= 0 && next.IndexOf('#') < 0)
            {
                next += from.Substring(fragment);
            }
            return next;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private sealed record ResourceFilter(
        Regex Pattern, CoreWebView2WebResourceContext Context, CoreWebView2WebResourceRequestSourceKinds Kinds);

    private sealed class Navigation(ulong id, string uri, string method, byte[] body, HeaderList headers)
    {
        internal readonly ulong Id = id;
        internal string Uri = uri;
        internal string Method = method;
        internal byte[] Body = body;
        internal HeaderList Headers = headers;
        internal int Redirects;
        internal bool Started;
        internal CoreWebView2WebResourceRequestedEventArgs Waiting;
    }

    // Resumes an async method on the UI thread's SynchronizationContext, always by posting.
    private readonly struct UiThread(SynchronizationContext context) : INotifyCompletion
    {
        public UiThread GetAwaiter() => this;
        public bool IsCompleted => false;
        public void OnCompleted(Action continuation) => context.Post(_ => continuation(), null);
        public void GetResult()
        {
        }
    }
}
