// Stand-in for Microsoft WebView2 (no renderer, no script engine, no network), written for DRAMETOR.
// The control paints a plain white surface: the current Source and a few lines of the document's text
// (tags stripped), or a note that the page was not loaded. It renders no HTML.
using System.ComponentModel;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private const string NotLoaded = "Página não carregada (WebView2 indisponível neste computador)";
    private const int DocumentLines = 6;
    private static readonly Regex Hidden = new(
        @"<!--.*?-->|<(script|style|head)\b[^>]*>.*?</\1\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static readonly Regex Breaks = new(
        @"<\s*/?\s*(br|p|div|h[1-6]|li|tr|title|section|article|header|footer|table|ul|ol)\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Tags = new(@"<[^>]*>", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);

    private CoreWebView2 core;
    private Task initialization;

    public WebView2()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
    }

    // Null until EnsureCoreWebView2Async completes, and again once the control is disposed.
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public CoreWebView2 CoreWebView2 => core;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        if (IsDisposed)
        {
            return Task.FromException(new ObjectDisposedException(nameof(WebView2)));
        }
        return initialization ??= InitializeAsync(environment, SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
    }

    /// <summary>
    /// WebView2 itself starts a browser process at this point. This stub only posts one callback to
    /// the given context, and that callback builds the core object, so initialization completes as
    /// soon as the callback runs.
    /// </summary>
    private async Task InitializeAsync(CoreWebView2Environment environment, SynchronizationContext context)
    {
        var created = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        context.Post(_ =>
        {
            if (IsDisposed || Disposing)
            {
                created.TrySetException(new ObjectDisposedException(nameof(WebView2)));
                return;
            }
            core = new CoreWebView2(this, environment, context);
            Invalidate();
            created.TrySetResult(true);
        }, null);
        await created.Task;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            core?.Close();
            core = null;
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.Clear(Color.White);
        if (core is null)
        {
            return;
        }
        var width = Math.Max(1, ClientSize.Width - 24);
        using var sourceFont = new Font(Font.FontFamily, Math.Max(7f, Font.Size - 0.5f));
        using var sourceBrush = new SolidBrush(Color.FromArgb(96, 96, 96));
        using var textBrush = new SolidBrush(Color.FromArgb(32, 32, 32));
        using var format = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter };
        var top = 10f;
        graphics.DrawString(core.Source, sourceFont, sourceBrush, new RectangleF(12, top, width, sourceFont.Height + 2), format);
        top += sourceFont.Height + 8;
        using (var rule = new Pen(Color.FromArgb(220, 220, 220)))
        {
            graphics.DrawLine(rule, 12, top, 12 + width, top);
        }
        top += 8;
        // A failed document paints one fixed notice line here, while WebView2 itself would show
        // the browser's own error page.
        var lines = core.DocumentFailed
            ? [NotLoaded]
            : TextOf(core.DocumentText);
        foreach (var line in lines)
        {
            graphics.DrawString(line, Font, textBrush, new RectangleF(12, top, width, Font.Height + 2), format);
            top += Font.Height + 4;
        }
    }

    private static string[] TextOf(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return [];
        }
        var text = Tags.Replace(Breaks.Replace(Hidden.Replace(html, " "), "\n"), " ");
        return WebUtility.HtmlDecode(text)
            .Split('\n')
            .Select(line => Spaces.Replace(line, " ").Trim())
            .Where(line => line.Length > 0)
            .Take(DocumentLines)
            .ToArray();
    }
}
