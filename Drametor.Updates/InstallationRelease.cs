using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Drametor.Updates;

public static class InstallationRelease
{
    public static Task<Release> ResolveAsync(string envelope,
        Func<CancellationToken, Task<string>> checkCanonical, CancellationToken cancel)
        => ResolveAsync(envelope, checkCanonical, Release.Verify, cancel);

    internal static async Task<Release> ResolveAsync(string envelope,
        Func<CancellationToken, Task<string>> checkCanonical,
        Func<string, Release> verify, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        try { return verify(envelope); }
        catch (InvalidDataException)
        {
            // A document that fails verification is not trusted as final: obtain it
            // again from the canonical origin and verify that copy instead.
            string canonical = await checkCanonical(cancel);
            return verify(canonical);
        }
    }
}
