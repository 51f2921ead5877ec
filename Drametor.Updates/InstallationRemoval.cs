/*
 * Deletes an installed program directory only when the target resolves to the same full path as
 * the authorized root, ignoring case and a trailing separator, and that root is not a volume root.
 * The tree is walked twice. Validate calls Package.NoReparse on every entry and limits nesting
 * depth. Only after that does DeleteValidated remove files bottom-up.
 */
using System;
using System.IO;

namespace Drametor.Updates;

public static class InstallationRemoval
{
    public static void DeleteProgramDirectory(string target, string authorizedRoot)
    {
        string expected = Path.GetFullPath(authorizedRoot).TrimEnd(Path.DirectorySeparatorChar);
        // A root equal to its own path root, such as a bare drive, is refused even when the target
        // matches it.
        if (!string.Equals(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar), expected, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(expected, Path.GetPathRoot(expected), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException();
        Package.NoReparse(expected);
        // A directory that does not exist is treated as already removed.
        if (!Directory.Exists(expected)) return;
        // The whole tree is checked before anything is deleted, so a throw here leaves all files
        // in place.
        Validate(expected, 0);
        DeleteValidated(expected);
    }

    internal static void Validate(string path, int depth)
    {
        // The root is depth 0, so directories may nest at most 32 levels below it.
        if (depth > 32) throw new InvalidDataException();
        Package.NoReparse(path);
        foreach (string child in Directory.EnumerateFileSystemEntries(path))
        {
            Package.NoReparse(child);
            if (Directory.Exists(child)) Validate(child, depth + 1);
        }
    }

    internal static void DeleteValidated(string path)
    {
        Package.NoReparse(path);
        foreach (string child in Directory.EnumerateFileSystemEntries(path))
        {
            Package.NoReparse(child);
            // Children are emptied first because Directory.Delete without the recursive flag needs
            // an empty directory.
            if (Directory.Exists(child)) DeleteValidated(child);
            else File.Delete(child);
        }
        Directory.Delete(path);
    }
}
