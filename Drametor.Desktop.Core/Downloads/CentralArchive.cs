/*
 * Checks that a slash-separated path names an archive directly inside one of two folders and, if
 * it does, returns just the file name. The folder names are compared without regard to case, and
 * the file name must match a fixed pattern.
 */
using System.Text.RegularExpressions;

namespace Drametor.Downloads;

public static partial class CentralArchive
{
    public static bool TryFileName(string path, out string name)
    {
        name = "";
        var parts = path.Split('/');
        // Splitting "/VersoesScoot/a.zip" gives "", "VersoesScoot" and "a.zip". The empty first
        // part requires a leading slash, and exactly three parts rules out deeper folders and a
        // trailing slash.
        if (parts.Length != 3 || parts[0].Length != 0 ||
            !(parts[1].Equals("VersoesScoot", StringComparison.OrdinalIgnoreCase) ||
              parts[1].Equals("VersoesProgramador", StringComparison.OrdinalIgnoreCase)) ||
            !FileName().IsMatch(parts[2]))
        {
            return false;
        }

        name = parts[2];
        return true;
    }

    /// <summary>
    /// The name begins with a letter or digit and has at most 120 characters before ".zip" or
    /// ".rar". No dots or separators can appear before the extension, and \z also rejects a
    /// trailing newline.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9_-]{0,119}\.(?:zip|rar)\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FileName();
}
