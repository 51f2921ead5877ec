using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Drametor.Jp.Desktop;

public sealed partial class MapPane
{
    private CoreWebView2Environment? browserEnvironment;

    /// <summary>Creates the page of the current view (Central or map) on the pane's one
    /// profile. A failed attempt is retried after a short delay, three attempts in all;
    /// the last failure is thrown to OpenAsync, which offers the retry. Returns false when
    /// the open's generation or the account stopped being current, keeping nothing it made.</summary>
    private async Task<bool> InitializeBrowserAsync(long openGeneration, string owner)
    {
        for (var attempt = 1; ; attempt++)
        {
            WebView2? page = null;
            try
            {
                previewStage = "create-environment";
                if (previewInitializationFailures > 0)
                {
                    previewInitializationFailures--;
                    previewInitializationErrors++;
                    throw new COMException("O perfil do navegador está em uso.", unchecked((int)0x80070005));
                }
                browserEnvironment ??= await CoreWebView2Environment.CreateAsync(null, profileFolder);
                if (!Current(openGeneration, owner))
                {
                    return false;
                }
                previewStage = "create-core";
                page = new WebView2 { Dock = DockStyle.Fill, Visible = false };
                surface.Controls.Add(page);
                await page.EnsureCoreWebView2Async(browserEnvironment);
                if (!Current(openGeneration, owner))
                {
                    surface.Controls.Remove(page);
                    page.Dispose();
                    return false;
                }
                previewStage = "configure";
                Configure(page.CoreWebView2);
                if (ShowingCentral)
                {
                    centralBrowser = page;
                }
                else
                {
                    mapBrowser = page;
                }
                browser = page;
                previewStage = "created";
                return true;
            }
            catch (Exception error)
            {
                previewFailure = $"{error.GetType().Name}:{error.HResult:X8}";
                if (page is not null)
                {
                    surface.Controls.Remove(page);
                    page.Dispose();
                }
                if (attempt == 3)
                {
                    throw;
                }
                await Task.Delay(750);
                if (!Current(openGeneration, owner))
                {
                    return false;
                }
            }
        }
    }
}
