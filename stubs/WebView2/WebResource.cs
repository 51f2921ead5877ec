// Stand-in for Microsoft WebView2 (no renderer, no script engine, no network), written for DRAMETOR.
// Requests and responses of the document requests a handler of WebResourceRequested sees and answers.
using System.Runtime.InteropServices;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(
        string uri, string method, Stream content, CoreWebView2HttpRequestHeaders headers)
    {
        Uri = uri;
        Method = method;
        Content = content;
        Headers = headers;
    }

    public string Uri { get; set; }
    public string Method { get; set; }
    public Stream Content { get; set; }
    public CoreWebView2HttpRequestHeaders Headers { get; }
}

public class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(
        Stream content, int statusCode, string reasonPhrase, HeaderList headers)
    {
        Content = content;
        StatusCode = statusCode;
        ReasonPhrase = reasonPhrase;
        Headers = headers;
    }

    /// <summary>
    /// Unlike the real class, whose Content, StatusCode, ReasonPhrase and Headers are public, these
    /// are internal in this stub, so the app cannot read a response back after creating it.
    /// </summary>
    internal Stream Content { get; }
    internal int StatusCode { get; }
    internal string ReasonPhrase { get; }
    internal HeaderList Headers { get; }
}

public class CoreWebView2HttpRequestHeaders
{
    internal CoreWebView2HttpRequestHeaders(HeaderList list) => List = list;

    internal HeaderList List { get; }

    public string GetHeader(string name) =>
        List.Get(name)
        ?? throw new COMException("The header " + name + " is not present.", unchecked((int)0x80070490));

    public bool Contains(string name) => List.Get(name) is not null;

    public void SetHeader(string name, string value) => List.Set(name, value);
}

// Headers kept in order, names compared without case; parsed from "Name: value\r\nName2: value2".
internal sealed class HeaderList
{
    private readonly List<KeyValuePair<string, string>> entries = [];

    internal static HeaderList Parse(string text)
    {
        var list = new HeaderList();
        foreach (var line in (text ?? "").Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }
            list.entries.Add(new(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
        }
        return list;
    }

    internal string Get(string name)
    {
        foreach (var entry in entries)
        {
            if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return entry.Value;
            }
        }
        return null;
    }

    internal void Set(string name, string value)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A header name is required.", nameof(name));
        }
        Remove(name);
        entries.Add(new(name, value ?? ""));
    }

    internal void Remove(string name) =>
        entries.RemoveAll(entry => string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase));

    internal IEnumerable<string> Names => entries.Select(entry => entry.Key).ToArray();

    internal HeaderList Copy()
    {
        var copy = new HeaderList();
        copy.entries.AddRange(entries);
        return copy;
    }
}
