/*
 * Builds the XML payload for a Windows toast notification from a Notice and returns it as a
 * compact string. The title and body always appear as text. When a logo URI is given, the layout
 * depends on whether the notice requires interaction. Notices that require interaction also get
 * the reminder scenario and two buttons.
 */
using System.Linq;
using System.Xml.Linq;

namespace Drametor.Jp.Desktop;

public static class NotificationContent
{
    public static string ToXml(Notice notice, string? logoUri = null)
    {
        // The same launch string goes on the toast and on the foreground button, so clicking
        // either activates the app the same way.
        string launch = NotificationActivation.ForNotice(notice);
        XElement toast = new("toast",
            new XAttribute("launch", launch),
            new XElement("visual",
                new XElement("binding",
                    new XAttribute("template", "ToastGeneric"),
                    new XElement("text", notice.Title),
                    new XElement("text", notice.Body))));

        if (logoUri != null)
        {
            XElement binding = toast.Element("visual")!.Element("binding")!;
            if (notice.RequiresInteraction)
            {
                // The last text element is the body, since the title comes first. It is removed so
                // the body appears only once, in the group beside the logo.
                binding.Elements("text").Last().Remove();
                binding.Add(new XElement("group",
                    new XElement("subgroup",
                        new XAttribute("hint-weight", "1"),
                        new XElement("image",
                            new XAttribute("src", logoUri),
                            new XAttribute("alt", "DRAMETOR"),
                            new XAttribute("hint-removeMargin", "true"))),
                    new XElement("subgroup",
                        new XAttribute("hint-weight", "4"),
                        new XAttribute("hint-textStacking", "center"),
                        new XElement("text",
                            new XAttribute("hint-wrap", "true"),
                            new XAttribute("hint-style", "body"),
                            notice.Body))));
            }
            else
            {
                // Without interaction, the logo replaces the app logo and both text lines stay as
                // they are.
                binding.Add(new XElement("image",
                    new XAttribute("placement", "appLogoOverride"),
                    new XAttribute("src", logoUri),
                    new XAttribute("alt", "DRAMETOR")));
            }
        }

        if (notice.RequiresInteraction)
        {
            // The reminder scenario keeps the toast on screen until the user acts on it.
            toast.SetAttributeValue("scenario", "reminder");
            toast.Add(new XElement("actions",
                new XElement("action",
                    new XAttribute("content", notice.Target == null ? "Abrir DRAMETOR" : "Ver no mapa"),
                    new XAttribute("activationType", "foreground"),
                    new XAttribute("arguments", launch)),
                new XElement("action",
                    new XAttribute("content", "Ciente"),
                    new XAttribute("activationType", "system"),
                    new XAttribute("arguments", "dismiss"))));
        }

        // Disabling formatting returns the XML on one line with no indentation whitespace.
        return toast.ToString(SaveOptions.DisableFormatting);
    }
}
