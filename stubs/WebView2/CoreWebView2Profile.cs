// Stand-in for Microsoft WebView2 (no renderer, no script engine, no network), written for DRAMETOR.
// Settings are remembered only; the profile's browsing data is the cookie jar of its user-data folder.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Settings
{
    internal CoreWebView2Settings()
    {
    }

    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public class CoreWebView2Profile
{
    private readonly string folder;

    internal CoreWebView2Profile(string folder) => this.folder = folder;

    public async Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
    {
        if ((dataKinds & (CoreWebView2BrowsingDataKinds.Cookies
            | CoreWebView2BrowsingDataKinds.AllSite
            | CoreWebView2BrowsingDataKinds.AllProfile)) != 0)
        {
            CoreWebView2CookieManager.Clear(folder);
        }
        await Task.Yield();
    }
}
