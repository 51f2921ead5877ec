/*
 * Turns an update manifest envelope into a Release. The envelope holds base64 payload and
 * signature fields. The signature is an ECDSA SHA-256 signature checked against the embedded
 * public key. Only after that check is the payload parsed, with exact field sets, fixed schema,
 * appId and channel, and range checks on every value. Verify supplies the built-in key and the
 * current time. VerifyWithKey takes both as arguments.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

using System.IO;

namespace Drametor.Updates;

/// <summary>Verifies the signed trust envelope before exposing release data.
/// Authenticated properties are immutable.</summary>
public sealed record Release(string Version, string PackageUrl, string Sha256, long Bytes,
    DateTimeOffset PublishedUtc, DateTimeOffset ExpiresUtc, string Notes)
{
    public const string ManifestUrl = "https://updates.example/drametor/desktop/updates/stable.json";
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9fQycZ2eU/SjSA624nrOweP50DGGXJs5D8nieK6zLpi3rVfEX03jnPIemnm6GQ9zYiZLUELlUr03gpH88iZvMA==";
    public Version Number => System.Version.Parse(this.Version);
    public bool IsNewerThan(Version current) => this.Number > new Version(current.Major, current.Minor, Math.Max(0, current.Build));

    public static Release Verify(string envelope) => VerifyWithKey(envelope, PublicKey, DateTimeOffset.UtcNow);

    internal static Release VerifyWithKey(string envelope, string publicKey, DateTimeOffset now)
    {
        // The size cap is applied before parsing.
        if (envelope.Length > 32768) throw new InvalidDataException("Manifesto muito grande.");
        using JsonDocument document = JsonDocument.Parse(envelope);
        // The signature covers the raw payload bytes, so nothing inside the payload is read until
        // they verify.
        Exact(document.RootElement, "payload", "signature");
        byte[] payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
        byte[] signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
        using ECDsa key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256)) throw new InvalidDataException("Assinatura inválida.");
        using JsonDocument doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        Exact(root, "schema", "appId", "channel", "version", "packageUrl", "sha256", "bytes", "publishedUtc", "expiresUtc", "notes");
        if (root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("appId").GetString() != "Zalrivex.DrametorJpAlertas" || root.GetProperty("channel").GetString() != "stable")
            throw new InvalidDataException();
        var release = new Release(
            root.GetProperty("version").GetString()!,
            root.GetProperty("packageUrl").GetString()!,
            root.GetProperty("sha256").GetString()!,
            root.GetProperty("bytes").GetInt64(),
            root.GetProperty("publishedUtc").GetDateTimeOffset(),
            root.GetProperty("expiresUtc").GetDateTimeOffset(),
            root.GetProperty("notes").GetString()!);
        // Version needs a 1–4 digit major without a leading zero, as in "2.10.0". Publication may
        // be up to 10 minutes ahead of now. The validity window must be positive and at most 400
        // days. Notes allow newlines but no other control characters.
        if (!Regex.IsMatch(release.Version, @"\A[1-9][0-9]{0,3}\.[0-9]{1,4}\.[0-9]{1,4}\z") || !System.Version.TryParse(release.Version, out _) ||
            !PackageUrlAllowed(release.PackageUrl, release.Version) || !Regex.IsMatch(release.Sha256, @"\A[A-Fa-f0-9]{64}\z") ||
            release.Bytes is < 1 or > 250_000_000 || release.PublishedUtc > now.AddMinutes(10) || release.ExpiresUtc <= now ||
            release.ExpiresUtc <= release.PublishedUtc || release.ExpiresUtc - release.PublishedUtc > TimeSpan.FromDays(400) ||
            release.Notes.Length > 2000 || release.Notes.Any(c => char.IsControl(c) && c is not '\n' and not '\r'))
            throw new InvalidDataException();
        return release;
    }

    /// <summary>
    /// The URL must equal a prefix plus the versioned file name exactly, as in version 2.1.0 giving
    /// ".../downloads/DRAMETOR-Windows-x64-2.1.0.zip".
    /// </summary>
    private static bool PackageUrlAllowed(string value, string version) =>
        new[] { "https://updates.example/drametor/desktop/downloads/", "https://updates.example/drametor-jp-desktop/downloads/" }
            .Any(prefix => value == prefix + "DRAMETOR-Windows-x64-" + version + ".zip");

    private static void Exact(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException();
        string[] actual = value.EnumerateObject().Select(p => p.Name).ToArray();
        // The equal-count and distinct-count checks reject duplicates, and Except rejects unknown
        // names, so together they force exactly the expected set.
        if (actual.Length != names.Length || actual.Distinct(StringComparer.Ordinal).Count() != names.Length || actual.Except(names, StringComparer.Ordinal).Any())
            throw new InvalidDataException();
    }
}
