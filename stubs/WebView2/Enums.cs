// Stand-in for Microsoft WebView2 (no renderer, no script engine, no network), written for DRAMETOR.
// Only the enum members the app and this stand-in use; numeric values are those of the real SDK.
namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebErrorStatus
{
    Unknown = 0,
    CannotConnect = 12,
    OperationCanceled = 14,
    RedirectFailed = 15
}

public enum CoreWebView2PermissionState
{
    Default = 0,
    Allow = 1,
    Deny = 2
}

public enum CoreWebView2ServerCertificateErrorAction
{
    AlwaysAllow = 0,
    Cancel = 1,
    Default = 2
}

[Flags]
public enum CoreWebView2BrowsingDataKinds
{
    Cookies = 64,
    AllSite = 128,
    AllProfile = 16384
}

public enum CoreWebView2WebResourceContext
{
    All = 0,
    Document = 1
}

[Flags]
public enum CoreWebView2WebResourceRequestSourceKinds : uint
{
    None = 0,
    Document = 1,
    All = 0xFFFFFFFF
}

public enum CoreWebView2CapturePreviewImageFormat
{
    Png = 0,
    Jpeg = 1
}
