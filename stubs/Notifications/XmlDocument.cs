// Stand-in for Windows.Data.Xml.Dom.XmlDocument (Windows toast notifications are not on
// this machine): holds the toast XML that the app loads.
using System.Xml.Linq;

namespace Windows.Data.Xml.Dom;

public sealed class XmlDocument
{
    internal XDocument? Document { get; private set; }

    public void LoadXml(string xml) => Document = XDocument.Parse(xml);

    public string GetXml() => Document?.ToString(SaveOptions.DisableFormatting) ?? "";
}
