/*
 * Fetches a release index with a hard 32768-byte cap and hands it to Release.Verify, then streams
 * a package to a new file while counting bytes and computing SHA-256, rejecting any size or hash
 * mismatch against the Release. Transport's single HttpClient serves both calls. UpdateFailure
 * turns an exception and the UpdateStep where it happened into either a JSON diagnostic, written
 * best-effort into a job directory, or a Portuguese user message ending in a step/code tag.
 */
using System.Net;
using System.Security.Cryptography;

namespace Drametor.Updates;

/// <summary>
/// Authorization-free, bounded HTTPS transport. Redirects, cookies and
/// decompression are disabled, content length is enforced, and requests time out.
/// </summary>
public sealed class Transport : IDisposable
{
    readonly HttpClient client;

    /// <summary>
    /// With redirects off, a 3xx response is returned as-is and then rejected by
    /// EnsureSuccessStatusCode.
    /// </summary>
    public Transport() : this(new HttpClientHandler
    {
        AllowAutoRedirect = false, UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None
    }) { }

    internal Transport(HttpMessageHandler handler)
    {
        // Eight minutes is the per-request ceiling; CheckAsync layers a tighter 15-second deadline
        // on top.
        client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(8) };
    }

    /// <summary>Fetches and verifies the stable index. Returns raw JSON or throws.</summary>
    public async Task<string> CheckAsync(CancellationToken cancel)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The linked token fires on whichever comes first, the caller's cancellation or 15
        // seconds.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using HttpResponseMessage response = await client.GetAsync(Release.ManifestUrl,
            HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        // Bound the payload by the Content-Length header and again while reading.
        if (response.Content.Headers.ContentLength > 32768) throw new InvalidDataException();
        using Stream stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using MemoryStream buffer = new();
        byte[] bytes = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(bytes, deadline.Token)) != 0)
        {
            // This catches a missing or understated Content-Length: with 30720 bytes buffered, a
            // 4096-byte read makes 34816 and throws.
            if (buffer.Length + read > 32768) throw new InvalidDataException();
            await buffer.WriteAsync(bytes.AsMemory(0, read), deadline.Token);
        }
        // Decoding only after the whole body is buffered keeps multi-byte UTF-8 characters that
        // straddle chunk boundaries intact.
        string json = System.Text.Encoding.UTF8.GetString(buffer.ToArray());
        // Verify throws on a bad index, so the JSON is returned only once it passes.
        Release.Verify(json);
        return json;
    }

    /// <summary>Downloads the package into a fresh local file, hashing it with
    /// constant memory. The file is not an installed asset until verified.</summary>
    public async Task DownloadAsync(Release release, string path, IProgress<int>? progress, CancellationToken cancel)
    {
        using HttpResponseMessage response = await client.GetAsync(release.PackageUrl,
            HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length is allowed here; the running total in the loop still enforces
        // the size.
        if (response.Content.Headers.ContentLength is long length && length != release.Bytes)
            throw new InvalidDataException();
        using Stream source = await response.Content.ReadAsStreamAsync(cancel);
        using FileStream target = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            bufferSize: 81920, useAsync: true);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancel)) != 0)
        {
            total += read;
            // Aborts as soon as the stream exceeds the declared size. With Bytes of zero, any data
            // throws here before the division below.
            if (total > release.Bytes) throw new InvalidDataException();
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), cancel);
            // The percentage is integer math, e.g. 40960 of 81920 bytes reports 50.
            progress?.Report((int)(total * 100 / release.Bytes));
        }
        // A short stream and a wrong hash are both rejected; the comparison ignores case because
        // ToHexString yields uppercase.
        if (total != release.Bytes || !Convert.ToHexString(hash.GetHashAndReset())
            .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Pacote incompleto ou alterado.");
    }

    public void Dispose() => client.Dispose();
}

/// <summary>Sanitized user and incident diagnostics without paths or tokens.</summary>
public static class UpdateFailure
{
    /// <summary>
    /// The first matching arm sets the category, and the code is the HResult as eight hex digits,
    /// e.g. -2146233088 becomes 0x80131500.
    /// </summary>
    public static string Diagnostic(UpdateStep step, Exception error) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            schema = 1, failedAtUtc = DateTimeOffset.UtcNow, step = step.ToString(),
            category = error switch
            {
                IOException => "io", UnauthorizedAccessException => "access",
                InvalidDataException => "package", HttpRequestException => "network",
                _ => "other"
            },
            code = $"0x{error.HResult:X8}"
        });

    /// <summary>Records <c>failure.json</c> in the job directory.
    /// Best-effort: a disk or access error leaves it a no-op.</summary>
    public static void Record(string? job, UpdateStep step, Exception error)
    {
        // Without a job directory there is nowhere to write, so nothing is recorded.
        if (job is null) return;
        try
        {
            string path = Path.Combine(job, "failure.json");
            Package.NoReparse(path);
            File.WriteAllText(path, Diagnostic(step, error));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }

    public static string Describe(UpdateStep step, Exception error)
    {
        // Download, Verify and Install get specific wording; Prepare, Reopen and any other value
        // fall back to the generic message.
        string text = step switch
        {
            UpdateStep.Download => "Não foi possível baixar a atualização. Confira a conexão e tente novamente.",
            UpdateStep.Verify => "Não foi possível conferir ou preparar o pacote. A instalação anterior foi mantida. Tente novamente.",
            UpdateStep.Install => "O Windows não permitiu concluir a troca dos arquivos. Feche esta janela e tente atualizar novamente pelo DRAMETOR.",
            _ => "Não foi possível concluir a atualização. Feche esta janela e tente novamente."
        };
        return $"{text} Código: {step}/0x{error.HResult:X8}.";
    }
}

public enum UpdateStep
{
    Prepare,
    Download,
    Verify,
    Install,
    Reopen
}
