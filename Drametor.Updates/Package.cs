using System;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;

using System.Collections.Generic;
using System.IO;

namespace Drametor.Updates;

/// <summary>File and package mechanics used by the updater. They reject
/// reparse points before reading or writing, descend only NEW trees and swap whole
/// directories: live executable paths are never merged or overwritten in place.</summary>
public static class Package
{
    public static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zalrivex", "DrametorJpAlertas");
    public static string JobsRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrivex", "DrametorUpdates");

    public static void RequireExternalUpdater(string executable)
    {
        string full = Path.GetFullPath(executable);
        if (full.StartsWith(InstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Este atualizador não pode executar dentro da pasta instalada. Abra o DRAMETOR e use Conta → Verificar atualização, ou execute o instalador baixado na pasta Downloads.");
    }

    public static void NoReparse(string path)
    {
        for (string? current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("Pasta redirecionada não permitida.");
    }

    /// <summary>Creates an isolated job directory with a random name. Its DACL does
    /// not inherit and grants full control only to the current Windows account and
    /// to LocalSystem.</summary>
    public static string CreateJob()
    {
        NoReparse(JobsRoot);
        Directory.CreateDirectory(JobsRoot);
        string job = Path.Combine(JobsRoot, Guid.NewGuid().ToString("N"));
        DirectorySecurity security = new();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (SecurityIdentifier identity in new[] { WindowsIdentity.GetCurrent().User!, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        security.CreateDirectory(job);
        return job;
    }

    public static void UseJobWorkingDirectory(string job)
    {
        string full = Path.GetFullPath(job);
        if (!string.Equals(Path.GetDirectoryName(full), JobsRoot, StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(Path.GetFileName(full), @"\A[a-f0-9]{32}\z") || !Directory.Exists(full))
            throw new InvalidDataException();
        NoReparse(full); Directory.SetCurrentDirectory(full);
    }

    /// <summary>Deletes a staging directory. It accepts only directories below the
    /// jobs root and descends no reparse point.</summary>
    public static void RemoveStaging(string directory)
    {
        string full = Path.GetFullPath(directory);
        if (!full.StartsWith(JobsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
        if (Directory.Exists(full)) Remove(full, 0);

        static void Remove(string path, int depth)
        {
            if (depth > 32) throw new InvalidDataException();
            NoReparse(path);
            foreach (string child in Directory.EnumerateFileSystemEntries(path))
            {
                NoReparse(child);
                if (Directory.Exists(child)) Remove(child, depth + 1); else File.Delete(child);
            }
            Directory.Delete(path);
        }
    }

    /// <summary>Removes canonical job directories whose completion marker is at
    /// least one day old; newer or unfinished jobs are kept.</summary>
    public static void CleanupCompletedJobs()
    {
        NoReparse(JobsRoot);
        if (!Directory.Exists(JobsRoot)) return;
        foreach (string job in Directory.EnumerateDirectories(JobsRoot))
        {
            string marker = Path.Combine(job, "completed");
            if (!Regex.IsMatch(Path.GetFileName(job), @"\A[a-f0-9]{32}\z") || !File.Exists(marker) || File.GetLastWriteTimeUtc(marker) > DateTime.UtcNow.AddDays(-1)) continue;
            try { RemoveStaging(job); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public static void VerifyArchive(string zip, Release release)
    {
        NoReparse(zip);
        using var stream = File.OpenRead(zip);
        if (stream.Length != release.Bytes || !Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Pacote inválido.");
    }

    /// <summary>Expands to a brand new directory, never into a running install, and
    /// applies explicit limits: entry count, total size and the relative path (absolute,
    /// outside the destination, control characters or a reparse point inside).</summary>
    public static void Extract(string zip, string destination)
    {
        NoReparse(destination);
        if (Directory.Exists(destination)) throw new InvalidDataException();
        Directory.CreateDirectory(destination);
        using var archive = ZipFile.OpenRead(zip);
        if (archive.Entries.Count < 1 || archive.Entries.Count > 4000) throw new InvalidDataException();
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            string normalized = entry.FullName.Replace('\\', '/');
            bool directory = normalized.EndsWith('/');
            string[] parts = normalized.TrimEnd('/').Split('/');
            if (parts.Length == 0 || parts.Any(p => string.IsNullOrEmpty(p) || p is "." or ".." || p.EndsWith(' ') || p.EndsWith('.') ||
                p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(p, @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\.|\z)", RegexOptions.IgnoreCase)) ||
                !paths.Add(string.Join('/', parts)) ||
                (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) is not 0 || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("Caminho inválido no pacote.");
            total = checked(total + entry.Length);
            if (total > 1200000000 || entry.Length > 300000000) throw new InvalidDataException();
            string output = Path.GetFullPath(Path.Combine(destination, Path.Combine(parts)));
            if (!output.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
            if (directory) { Directory.CreateDirectory(output); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            using var input = entry.Open();
            using var write = new FileStream(output, FileMode.CreateNew);
            long written = 0;
            byte[] buffer = new byte[81920];
            int read;
            while ((read = input.Read(buffer)) != 0)
            {
                written += read;
                if (written > entry.Length) throw new InvalidDataException();
                write.Write(buffer, 0, read);
            }
            if (written != entry.Length) throw new InvalidDataException();
        }
    }

    /// <summary>Moves the current installation aside and the candidate into its
    /// place, returning the path of the superseded copy. A crash between both
    /// moves is reconciled through a directory journal.</summary>
    public static string Swap(string candidate, string target)
    {
        NoReparse(candidate);
        NoReparse(target);
        Recover(target);
        string marker = Guid.NewGuid().ToString("N");
        string old = target + ".previous-" + marker;
        string journal = target + ".update-journal";
        NoReparse(journal);
        File.WriteAllText(journal, marker);
        bool hadExisting = Directory.Exists(target);
        try { if (hadExisting) Directory.Move(target, old); }
        catch { try { File.Delete(journal); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
        try { Directory.Move(candidate, target); }
        catch
        {
            if (hadExisting) Directory.Move(old, target);
            File.Delete(journal);
            throw;
        }
        // Commit: the candidate is live, so the journal no longer points at a
        // rollback.
        try { File.Delete(journal); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return old;
    }

    /// <summary>Restores the superseded copy when a previous updater died
    /// between its two moves. Deleting the journal is the single
    /// commit point, so the operation is safe to run on every update.</summary>
    public static void Recover(string target)
    {
        NoReparse(target);
        string journal = target + ".update-journal";
        NoReparse(journal);
        if (!File.Exists(journal)) return;
        string marker = File.ReadAllText(journal);
        if (!Regex.IsMatch(marker, @"\A[a-f0-9]{32}\z")) throw new InvalidDataException();
        string previous = target + ".previous-" + marker;
        NoReparse(previous);
        if (!Directory.Exists(target) && Directory.Exists(previous)) Directory.Move(previous, target);
        File.Delete(journal);
    }
}
