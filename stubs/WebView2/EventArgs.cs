// Stand-in for Microsoft WebView2 (no renderer, no script engine, no network), written for DRAMETOR.
// Event argument types with only the members the app uses.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
    {
        Uri = uri;
        NavigationId = navigationId;
    }

    public string Uri { get; }
    public ulong NavigationId { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(
        ulong navigationId, bool isSuccess, int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus)
    {
        NavigationId = navigationId;
        IsSuccess = isSuccess;
        HttpStatusCode = httpStatusCode;
        WebErrorStatus = webErrorStatus;
    }

    public ulong NavigationId { get; }
    public bool IsSuccess { get; }
    public int HttpStatusCode { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public class CoreWebView2SourceChangedEventArgs : EventArgs
{
    internal CoreWebView2SourceChangedEventArgs(bool isNewDocument) => IsNewDocument = isNewDocument;

    public bool IsNewDocument { get; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Handled { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    internal CoreWebView2PermissionRequestedEventArgs()
    {
    }

    public CoreWebView2PermissionState State { get; set; }
    public bool Handled { get; set; }
}

public class CoreWebView2DownloadOperation
{
    internal CoreWebView2DownloadOperation(string uri) => Uri = uri;

    public string Uri { get; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation) =>
        DownloadOperation = operation;

    public CoreWebView2DownloadOperation DownloadOperation { get; }
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
}

public class CoreWebView2BasicAuthenticationRequestedEventArgs : EventArgs
{
    internal CoreWebView2BasicAuthenticationRequestedEventArgs()
    {
    }

    public bool Cancel { get; set; }
}

public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
{
    internal CoreWebView2ServerCertificateErrorDetectedEventArgs()
    {
    }

    public CoreWebView2ServerCertificateErrorAction Action { get; set; } =
        CoreWebView2ServerCertificateErrorAction.Default;
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs()
    {
    }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    private readonly object gate = new();
    private readonly TaskCompletionSource<bool> settled =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int outstanding;
    private bool handlersReturned;

    internal CoreWebView2WebResourceRequestedEventArgs(
        CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context)
    {
        Request = request;
        ResourceContext = context;
    }

    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse Response { get; set; }
    /// <summary>
    /// This stub builds these arguments only for top-level document navigations, so ResourceContext
    /// is always Document here, while the real control also reports subresource contexts.
    /// </summary>
    public CoreWebView2WebResourceContext ResourceContext { get; }

    public CoreWebView2Deferral GetDeferral()
    {
        lock (gate)
        {
            outstanding++;
        }
        return new CoreWebView2Deferral(Release);
    }

    // Completes once every handler has returned and every deferral taken has been completed.
    internal Task Settled => settled.Task;

    internal void HandlersReturned()
    {
        lock (gate)
        {
            handlersReturned = true;
            if (outstanding == 0)
            {
                settled.TrySetResult(true);
            }
        }
    }

    // The navigation was superseded or the control closed: stop waiting for the deferrals.
    internal void Abandon() => settled.TrySetResult(false);

    private void Release()
    {
        lock (gate)
        {
            outstanding--;
            if (outstanding == 0 && handlersReturned)
            {
                settled.TrySetResult(true);
            }
        }
    }
}

public class CoreWebView2Deferral
{
    private Action release;

    internal CoreWebView2Deferral(Action release) => this.release = release;

    public void Complete() => Interlocked.Exchange(ref release, null)?.Invoke();
}
