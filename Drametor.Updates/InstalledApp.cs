/*
 * Recognises the installed application under both its current and legacy names. It matches
 * executable paths against Package.InstallRoot, lists process names and picks the assembly to read
 * a version from.
 */
using System;
using System.IO;

namespace Drametor.Updates;

public static class InstalledApp
{
    // Legacy processes predate the DRAMETOR executable rename, so both names are
    // recognised as the installed application.
    public const string ExecutableName = "DRAMETOR.exe";
    public const string LegacyExecutableName = "DrametorJpAlertas.exe";

    public static string[] ProcessNames => ["DRAMETOR", "DrametorJpAlertas"];

    /// <summary>
    /// The comparison is exact apart from case, so a relative or differently spelled path to the
    /// same file does not match.
    /// </summary>
    public static bool IsInstalledExecutable(string? path)
        => path is not null && (string.Equals(path, Path.Combine(Package.InstallRoot, ExecutableName), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, Path.Combine(Package.InstallRoot, LegacyExecutableName), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Falls back to the legacy DLL path without checking that it exists.
    /// </summary>
    public static string VersionFile(string directory)
        => File.Exists(Path.Combine(directory, "DRAMETOR.dll")) ? Path.Combine(directory, "DRAMETOR.dll") : Path.Combine(directory, "DrametorJpAlertas.dll");
}
