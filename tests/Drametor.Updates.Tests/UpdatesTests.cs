/*
 * xUnit tests that pin down the update pipeline through its observable behaviour: signed release
 * manifests, the HTTP transport, fallback to a second manifest copy, archive checking and
 * extraction, the folder swap with crash recovery, guarded deletion of staging and program
 * folders, and failure messages. Each test class builds its inputs in memory or under a throwaway
 * temp folder from TempDir and checks the results with Refused or plain asserts. ReleaseTests
 * signs payloads with a key pair made for the run. TransportTests feeds canned responses through
 * FakeHandler and Body, so no network is used.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Drametor.Updates.Tests.Rules;

namespace Drametor.Updates.Tests;

static class Rules
{
    /// <summary>
    /// Assert.Throws matches the exact type, so a subclass of InvalidDataException thrown instead
    /// would fail the test.
    /// </summary>
    public static void Refused(Action act) => Assert.Throws<InvalidDataException>(act);
}

sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance gets its own new folder, named from a fresh GUID under the system temp path,
    /// so parallel tests never share files.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "drametor-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    public string this[string name] => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Only IOException is swallowed, so a folder still locked at cleanup is left behind instead of
    /// failing the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

public sealed class ReleaseTests
{
    /// <summary>
    /// One P-256 key pair per test run. Envelope signs with it by default, and PublicKey is its
    /// SubjectPublicKeyInfo in Base64, the form VerifyWithKey takes.
    /// </summary>
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    /// <summary>
    /// Fixed clock handed to every verification, so publication and expiry checks do not depend on
    /// when the tests run.
    /// </summary>
    static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
    internal const string Url = "https://updates.example/drametor/desktop/downloads/DRAMETOR-Windows-x64-";

    /// <summary>
    /// Starts from a payload that verifies and applies a JSON object of overrides. A null value
    /// removes the key, and any other value replaces or adds it. For example, {"version":"9.9.9"}
    /// also rewrites packageUrl to end in 9.9.9.zip, so only the field under test is wrong.
    /// </summary>
    static JsonObject Payload(string overrides = "{}")
    {
        var payload = new JsonObject
        {
            ["schema"] = 1, ["appId"] = "Zalrivex.DrametorJpAlertas", ["channel"] = "stable", ["version"] = "2.3.4",
            ["packageUrl"] = Url + "2.3.4.zip", ["sha256"] = new string('a', 64), ["bytes"] = 1000,
            ["publishedUtc"] = "2025-06-01T11:00:00Z", ["expiresUtc"] = "2025-09-01T00:00:00Z", ["notes"] = "Correções.\r\nMelhorias."
        };
        var changes = JsonNode.Parse(overrides)!.AsObject();
        foreach (var (name, value) in changes)
            if (value is null) payload.Remove(name); else payload[name] = value.DeepClone();
        // Skipped when the override sets packageUrl itself, which lets a test pair a version with
        // a mismatched URL.
        if (changes["version"] is { } version && !changes.ContainsKey("packageUrl")) payload["packageUrl"] = Url + version + ".zip";
        return payload;
    }

    static string Envelope(string payload, ECDsa? signer = null, string extra = "")
    {
        byte[] bytes = Encoding.UTF8.GetBytes(payload);
        // The signature covers the exact UTF-8 bytes that are Base64-encoded into "payload". The
        // extra text is spliced in before the closing brace, so tests can add or duplicate
        // properties without re-signing.
        return $"{{\"payload\":\"{Convert.ToBase64String(bytes)}\",\"signature\":\"{Convert.ToBase64String((signer ?? Key).SignData(bytes, HashAlgorithmName.SHA256))}\"{extra}}}";
    }

    static Release Verify(string envelope) => Release.VerifyWithKey(envelope, PublicKey, Now);

    [Fact]
    public void AcceptsSignedEnvelope()
    {
        // The expected record has the same values as the default payload, including the CR LF pair
        // in the notes, which must survive verification unchanged.
        var release = Verify(Envelope(Payload().ToJsonString()));
        Assert.Equal(new Release("2.3.4", Url + "2.3.4.zip", new string('a', 64), 1000,
            new(2025, 6, 1, 11, 0, 0, TimeSpan.Zero), new(2025, 9, 1, 0, 0, 0, TimeSpan.Zero), "Correções.\r\nMelhorias."), release);
        Assert.True(release.IsNewerThan(new Version(2, 3, 3, 9)));
        Assert.False(release.IsNewerThan(new Version(2, 3, 4)));
    }

    // Limits that must still pass: the other download prefix, upper-case hash, the largest
    // package, ten minutes of clock skew, an expiry window of exactly 400 days.
    [Theory]
    [InlineData("""{"version":"9999.0.12","packageUrl":"https://updates.example/drametor-jp-desktop/downloads/DRAMETOR-Windows-x64-9999.0.12.zip"}""")]
    [InlineData("""{"sha256":"ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789","bytes":250000000}""")]
    [InlineData("""{"publishedUtc":"2025-06-01T12:10:00Z","expiresUtc":"2026-07-06T12:10:00Z"}""")]
    public void AcceptsBoundaryValues(string overrides) => Verify(Envelope(Payload(overrides).ToJsonString()));

    /// <summary>
    /// Each case changes one rule from the default payload. Cases in order: an unknown property,
    /// missing notes, wrong schema, appId or channel, versions with two parts, a leading zero, four
    /// parts, or a major of 10000 (9999 passes), a plain-http URL, a look-alike host, a dot-dot
    /// segment, a file name whose version differs, a 63-character or non-hex hash, zero bytes or
    /// one byte past 250000000, a publish time one second past the ten-minute skew, an expiry equal
    /// to Now, an expiry before publication, a window of 400 days plus one second, and tab or bell
    /// control characters in the notes.
    /// </summary>
    [Theory]
    [InlineData("""{"extra":1}""")]
    [InlineData("""{"notes":null}""")]
    [InlineData("""{"schema":2}""")]
    [InlineData("""{"appId":"Zalrivex.Other"}""")]
    [InlineData("""{"channel":"beta"}""")]
    [InlineData("""{"version":"2.3"}""")]
    [InlineData("""{"version":"02.3.4"}""")]
    [InlineData("""{"version":"2.3.4.5"}""")]
    [InlineData("""{"version":"10000.0.0"}""")]
    [InlineData("""{"packageUrl":"http://updates.example/drametor/desktop/downloads/DRAMETOR-Windows-x64-2.3.4.zip"}""")]
    [InlineData("""{"packageUrl":"https://updates.example.evil/drametor/desktop/downloads/DRAMETOR-Windows-x64-2.3.4.zip"}""")]
    [InlineData("""{"packageUrl":"https://updates.example/drametor/desktop/downloads/../x/DRAMETOR-Windows-x64-2.3.4.zip"}""")]
    [InlineData("""{"packageUrl":"https://updates.example/drametor/desktop/downloads/DRAMETOR-Windows-x64-2.3.5.zip"}""")]
    [InlineData("""{"sha256":"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"}""")]
    [InlineData("""{"sha256":"gaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"}""")]
    [InlineData("""{"bytes":0}""")]
    [InlineData("""{"bytes":250000001}""")]
    [InlineData("""{"publishedUtc":"2025-06-01T12:10:01Z"}""")]
    [InlineData("""{"expiresUtc":"2025-06-01T12:00:00Z"}""")]
    [InlineData("""{"publishedUtc":"2025-06-01T12:05:00Z","expiresUtc":"2025-06-01T12:04:00Z"}""")]
    [InlineData("""{"expiresUtc":"2026-07-06T11:00:01Z"}""")]
    [InlineData("""{"notes":"tab\there"}""")]
    [InlineData("""{"notes":"bell\u0007"}""")]
    public void RejectsPayload(string overrides)
        => Refused(() => Verify(Envelope(Payload(overrides).ToJsonString())));

    [Fact]
    public void RejectsNotesOverTheLimit()
    {
        // 2000 characters of notes pass and 2001 are refused, so the limit is inclusive at 2000.
        Verify(Envelope(Payload($"{{\"notes\":\"{new string('n', 2000)}\"}}").ToJsonString()));
        Refused(() => Verify(Envelope(Payload($"{{\"notes\":\"{new string('n', 2001)}\"}}").ToJsonString())));
    }

    [Fact]
    public void RejectsEnvelope()
    {
        // The payload is kept both as text and as bytes, so each case can alter one part of an
        // otherwise valid envelope.
        string payload = Payload().ToJsonString();
        byte[] bytes = Encoding.UTF8.GetBytes(payload);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature is valid, but it comes from a key other than PublicKey.
        Refused(() => Verify(Envelope(payload, other)));
        // Replaces the signed payload with a re-encoded copy whose version is 2.3.5 while keeping
        // the old signature, so the signature no longer matches.
        Refused(() => Verify(Envelope(payload).Replace(Convert.ToBase64String(bytes), Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("2.3.4", "2.3.5"))))));
        // An unknown envelope property is refused even though payload and signature are both
        // valid.
        Refused(() => Verify(Envelope(payload, extra: ",\"keyId\":\"x\"")));
        // An envelope with no signature property.
        Refused(() => Verify($"{{\"payload\":\"{Convert.ToBase64String(bytes)}\"}}"));
        // A second "payload" key is refused rather than resolved to one of the two values.
        Refused(() => Verify(Envelope(payload, extra: $",\"payload\":\"{Convert.ToBase64String(bytes)}\"")));
        // payload[1..] drops the opening brace, so the signed payload carries "schema" twice. The
        // signature is genuine, so only duplicate-key detection can refuse it.
        Refused(() => Verify(Envelope("{\"schema\":1," + payload[1..])));
        // Whitespace padding of 32768 characters makes an otherwise valid envelope too large.
        Refused(() => Verify(Envelope(payload) + new string(' ', 32768)));
    }
}

sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Keeps every requested URI in order, so tests can assert that exactly one request was made
    /// and to which address.
    /// </summary>
    public List<Uri?> Requests { get; } = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Requests.Add(request.RequestUri);
        return Task.FromResult(respond(request));
    }
}

// A body whose length is known only through the header the test sets, if any.
sealed class Body : HttpContent
{
    readonly byte[] data;
    /// <summary>
    /// A null length leaves Content-Length unset, so the reader sees the size only by reading to
    /// the end.
    /// </summary>
    public Body(byte[] data, long? length) { this.data = data; Headers.ContentLength = length; }
    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => stream.WriteAsync(data).AsTask();
    /// <summary>
    /// Returning false stops HttpContent from filling in a length, so the header set in the
    /// constructor is the only length information.
    /// </summary>
    protected override bool TryComputeLength(out long length) { length = 0; return false; }
}

sealed class Reports : IProgress<int>
{
    public List<int> Values { get; } = [];
    public void Report(int value) => Values.Add(value);
}

public sealed class TransportTests
{
    /// <summary>
    /// Random bytes make any alteration or truncation change the SHA-256 hash.
    /// </summary>
    static readonly byte[] Data = RandomNumberGenerator.GetBytes(200_000);
    /// <summary>
    /// The hash is lower-case hex of Data and the size is Data.Length, so an unchanged Body passes
    /// both checks.
    /// </summary>
    static readonly Release Package = new("2.3.4", ReleaseTests.Url + "2.3.4.zip",
        Convert.ToHexString(SHA256.HashData(Data)).ToLowerInvariant(), Data.Length, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1), "");

    static Transport With(long? length, byte[] body, out FakeHandler handler)
    {
        // Every request gets the same 200 response wrapping the given bytes and optional
        // Content-Length.
        handler = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new Body(body, length) });
        return new Transport(handler);
    }

    [Theory]
    [InlineData(40_000L, 0, typeof(InvalidDataException))]  // refused by Content-Length
    [InlineData(null, 1, typeof(InvalidDataException))]     // 32769 bytes: refused while reading
    [InlineData(null, 0, typeof(JsonException))]            // 32768 bytes: reaches verification
    public async Task CheckAsyncBoundsTheManifest(long? length, int extra, Type expected)
    {
        // Two-byte characters: the bytes pass 32768 while the text stays under Release's own limit.
        byte[] body = Encoding.UTF8.GetBytes(new string('é', 16_384) + new string(' ', extra));
        using var transport = With(length, body, out var handler);
        // The exception is captured instead of asserted directly, so one test can expect a
        // different type per case.
        var error = await Record.ExceptionAsync(() => transport.CheckAsync(default));
        // In the last case 16384 'é' characters make exactly 32768 bytes. The size check passes
        // and parsing then fails, which shows the byte limit is inclusive.
        Assert.IsAssignableFrom(expected, error);
        // Holds in every case: exactly one request, to the manifest address.
        Assert.Equal(Release.ManifestUrl, handler.Requests.Single()!.ToString());
    }

    [Theory]
    [InlineData("wrong-length")]
    [InlineData("longer")]
    [InlineData("shorter")]
    [InlineData("altered")]
    public async Task DownloadAsyncRefusesBadPackage(string kind)
    {
        // Four ways a download can disagree with Package: a header that claims one byte too many,
        // a body one byte longer or shorter with no header, and a body of the right length with
        // its last bit flipped that only the hash can catch.
        byte[] body = kind switch
        {
            "longer" => [.. Data, 0],
            "shorter" => Data[..^1],
            "altered" => [.. Data[..^1], (byte)(Data[^1] ^ 1)],
            _ => Data
        };
        using var dir = new TempDir();
        // Content-Length is sent only for wrong-length (Data.Length + 1) and altered
        // (Data.Length). The other cases have no header, so the size is found while reading.
        using var transport = With(kind == "wrong-length" ? Data.Length + 1 : kind == "altered" ? Data.Length : (long?)null, body, out _);
        await Assert.ThrowsAsync<InvalidDataException>(() => transport.DownloadAsync(Package, dir["p.zip"], null, default));
    }

    [Fact]
    public async Task DownloadAsyncWritesVerifiedPackage()
    {
        using var dir = new TempDir();
        using var transport = With(Data.Length, Data, out var handler);
        var progress = new Reports();
        await transport.DownloadAsync(Package, dir["p.zip"], progress, default);
        Assert.Equal(Data, File.ReadAllBytes(dir["p.zip"]));
        // Progress is reported as a percentage and ends at 100 once the package is complete.
        Assert.Equal(100, progress.Values.Last());
        Assert.Equal(Package.PackageUrl, handler.Requests.Single()!.ToString());
        // The target is a fresh file: an existing one is never overwritten.
        await Assert.ThrowsAsync<IOException>(() => transport.DownloadAsync(Package, dir["p.zip"], null, default));
    }
}

public sealed class InstallationReleaseTests
{
    /// <summary>
    /// Placeholder values, because ResolveAsync only passes the release through from the Verify
    /// delegate.
    /// </summary>
    static readonly Release Good = new("1.0.0", "u", "h", 1, default, default, "");
    static Release Verify(string envelope) => envelope == "good" ? Good : throw new InvalidDataException();

    [Fact]
    public async Task FallsBackToCanonicalCopyOnlyWhenFirstFails()
    {
        int calls = 0;
        // Each factory call returns a fetcher that counts its uses, so the test can check whether
        // the canonical copy was requested at all.
        Func<CancellationToken, Task<string>> canonical(string text) => _ => { calls++; return Task.FromResult(text); };

        // The first text verifies, so the canonical copy is never fetched and calls stays at 0.
        Assert.Same(Good, await InstallationRelease.ResolveAsync("good", canonical("bad"), Verify, default));
        Assert.Equal(0, calls);
        // The first text fails, so the canonical copy is fetched once and its verified release is
        // returned.
        Assert.Same(Good, await InstallationRelease.ResolveAsync("bad", canonical("good"), Verify, default));
        Assert.Equal(1, calls);
        // When both copies fail, the verifier's InvalidDataException reaches the caller.
        await Assert.ThrowsAsync<InvalidDataException>(() => InstallationRelease.ResolveAsync("bad", canonical("bad"), Verify, default));
        // A cancelled token stops resolution even though the first text would verify.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => InstallationRelease.ResolveAsync("good", canonical("good"), Verify, new CancellationToken(true)));
    }
}

public sealed class PackageTests
{
    /// <summary>
    /// Builds an archive from a '|'-separated spec. Names ending in '/' become directory entries
    /// with no data. A leading '@' is stripped and the entry gets fixed external attributes in the
    /// high 16 bits. An empty spec produces an archive with no entries.
    /// </summary>
    static string Zip(TempDir dir, string spec)
    {
        // Every archive gets a unique name, so one test can build several in the same TempDir.
        string path = dir[Guid.NewGuid().ToString("N") + ".zip"];
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string name in spec.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = archive.CreateEntry(name.TrimStart('@'));
                if (name.StartsWith('@')) entry.ExternalAttributes = unchecked((int)(0xA1FFu << 16));
                if (!name.EndsWith('/')) using (var writer = new StreamWriter(entry.Open())) writer.Write("content of " + name);
            }
        return path;
    }

    [Fact]
    public void ExtractWritesEntriesIntoNewFolder()
    {
        using var dir = new TempDir();
        // Mixes a file, an empty directory entry, a root-level file, and a name that uses
        // backslashes.
        Package.Extract(Zip(dir, "app/DRAMETOR.exe|app/empty/|CONSOLE.txt|app\\sub\\x.dll"), dir["out"]);
        Assert.Equal("content of app/DRAMETOR.exe", File.ReadAllText(dir["out/app/DRAMETOR.exe"]));
        // The backslash name is extracted as nested folders, but its content still holds the name
        // as written in the archive.
        Assert.Equal("content of app\\sub\\x.dll", File.ReadAllText(dir["out/app/sub/x.dll"]));
        Assert.True(Directory.Exists(dir["out/app/empty"]) && File.Exists(dir["out/CONSOLE.txt"]));
        // The destination must be new.
        Refused(() => Package.Extract(Zip(dir, "a.txt"), dir["out"]));
    }

    /// <summary>
    /// Cases in order: no entries, a parent escape after a valid entry, dot-dot segments with
    /// either separator, a "." segment, a rooted path, a segment ending in a dot, a name ending in
    /// a space, device names even with an extension or inside a subfolder, file or folder names
    /// that differ only in case, and an '@' entry.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("ok.txt|../evil.txt")]
    [InlineData("a/../../evil.txt")]
    [InlineData("a\\..\\..\\evil.txt")]
    [InlineData("a/./b.txt")]
    [InlineData("/etc/evil.txt")]
    [InlineData("dir./a.txt")]
    [InlineData("a.txt ")]
    [InlineData("sub/con.txt")]
    [InlineData("LPT1.log")]
    [InlineData("readme.txt|README.TXT")]
    [InlineData("a/|A/")]
    [InlineData("@link")]
    public void ExtractRefusesEntries(string spec)
    {
        using var dir = new TempDir();
        Refused(() => Package.Extract(Zip(dir, spec), dir["out"]));
        // Checks that no escaping entry reached the TempDir root, even though extraction was
        // refused.
        Assert.False(File.Exists(Path.Combine(dir.Path, "evil.txt")));
    }

    [Fact]
    public void ExtractRefusesTooManyEntries()
    {
        using var dir = new TempDir();
        // 4001 directory-only entries are enough to be refused, so the count is limited even when
        // there is no content.
        Refused(() => Package.Extract(Zip(dir, string.Join('|', Enumerable.Range(0, 4001).Select(i => $"d/{i}/"))), dir["out"]));
    }

    [Fact]
    public void VerifyArchiveChecksLengthAndHash()
    {
        using var dir = new TempDir();
        byte[] data = Encoding.ASCII.GetBytes("package bytes");
        File.WriteAllBytes(dir["p.zip"], data);
        var release = new Release("1.0.0", "u", Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), data.Length, default, default, "");
        Package.VerifyArchive(dir["p.zip"], release);
        // Release is a record, so "with" changes one field: first the length is off by one, then
        // the hash is wrong.
        Refused(() => Package.VerifyArchive(dir["p.zip"], release with { Bytes = data.Length + 1 }));
        Refused(() => Package.VerifyArchive(dir["p.zip"], release with { Sha256 = new string('0', 64) }));
    }

    static string Folder(string path, string content)
    {
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, "version.txt"), content);
        return path;
    }

    static string Content(string path) => File.ReadAllText(Path.Combine(path, "version.txt"));

    [Fact]
    public void SwapPutsCandidateInPlaceAndReturnsOldCopy()
    {
        using var dir = new TempDir();
        string target = Folder(dir["app"], "v1");
        string old = Package.Swap(Folder(dir["candidate"], "v2"), target);
        Assert.Equal("v2", Content(target));
        Assert.Equal("v1", Content(old));
        // The old copy is kept next to the target under a ".previous-" name, and the journal used
        // during the swap is removed once it succeeds.
        Assert.StartsWith(target + ".previous-", old);
        Assert.False(Directory.Exists(dir["candidate"]));
        Assert.False(File.Exists(target + ".update-journal"));

        // A first installation has nothing to move aside.
        string fresh = Package.Swap(Folder(dir["candidate2"], "v3"), dir["new"]);
        Assert.Equal("v3", Content(dir["new"]));
        // With no existing target, the returned path names a folder that was never created.
        Assert.False(Directory.Exists(fresh));
    }

    [Fact]
    public void SwapRestoresTargetWhenCandidateCannotMove()
    {
        using var dir = new TempDir();
        string target = Folder(dir["app"], "v1");
        // A missing candidate makes the swap fail after the target may already have been moved
        // aside. The asserts after it check that the target is back, no journal is left, and no
        // extra folder remains in TempDir.
        Assert.ThrowsAny<IOException>(() => Package.Swap(dir["missing"], target));
        Assert.Equal("v1", Content(target));
        Assert.False(File.Exists(target + ".update-journal"));
        Assert.Single(Directory.GetDirectories(dir.Path));
    }

    [Fact]
    public void RecoverReconcilesInterruptedSwap()
    {
        using var dir = new TempDir();
        // Recreates what an interrupted swap leaves behind: a journal holding a marker and a
        // ".previous-" folder carrying that marker.
        string target = dir["app"], marker = Guid.NewGuid().ToString("N");
        Folder(target + ".previous-" + marker, "v1");
        File.WriteAllText(target + ".update-journal", marker);
        // The target folder does not exist here, so recovery moves the previous copy back into
        // place.
        Package.Recover(target);
        Assert.Equal("v1", Content(target));
        Assert.False(File.Exists(target + ".update-journal"));

        // Died after the second move: the live candidate stays.
        Folder(target + ".previous-" + marker, "v0");
        File.WriteAllText(target + ".update-journal", marker);
        // The target already exists, so recovery keeps it and only clears the journal.
        Package.Recover(target);
        Assert.Equal("v1", Content(target));
        Assert.False(File.Exists(target + ".update-journal"));

        // A journal whose content reads as a path, not a plain marker, is refused by Recover and
        // also blocks a new Swap, while the live target stays untouched.
        File.WriteAllText(target + ".update-journal", "../../elsewhere");
        Refused(() => Package.Recover(target));
        Refused(() => Package.Swap(Folder(dir["candidate"], "v2"), target));
        Assert.Equal("v1", Content(target));
    }

    [Theory]
    [InlineData("temp")]
    [InlineData("")]
    [InlineData("-evil/job")]
    [InlineData("/../job")]
    public void RemoveStagingRefusesFoldersOutsideJobsRoot(string suffix)
    {
        using var dir = new TempDir();
        // Paths tried: the TempDir itself, JobsRoot itself, a sibling that only shares JobsRoot's
        // prefix, and a path that climbs out of it.
        string path = suffix == "temp" ? dir.Path : Package.JobsRoot + suffix;
        Refused(() => Package.RemoveStaging(path));
        // Only the TempDir case has a real folder whose survival can be asserted.
        Assert.True(Directory.Exists(dir.Path));
    }

    [Fact]
    public void RemoveStagingDeletesJobFolder()
    {
        string? created = null;
        // Walks up from JobsRoot to find the highest ancestor that does not exist yet, so cleanup
        // knows which folders the test creates.
        for (string? p = Package.JobsRoot; p is not null && !Directory.Exists(p); p = Path.GetDirectoryName(p)) created = p;
        string job = Path.Combine(Package.JobsRoot, Guid.NewGuid().ToString("N"));
        try
        {
            Folder(Path.Combine(job, "extract", "app"), "v1");
            Package.RemoveStaging(job);
            Assert.False(Directory.Exists(job));
        }
        finally
        {
            if (Directory.Exists(job)) Directory.Delete(job, true);
            // Remove only the folders this test created, and only while empty.
            for (string p = Package.JobsRoot; created is not null && p.Length >= created.Length && !Directory.EnumerateFileSystemEntries(p).Any(); p = Path.GetDirectoryName(p)!)
                Directory.Delete(p);
        }
    }
}

public sealed class InstallationRemovalTests
{
    /// <summary>
    /// Refused targets: a subfolder of the authorised root, its parent, and a sibling that shares
    /// the root's name as a prefix.
    /// </summary>
    [Theory]
    [InlineData("app/sub")]
    [InlineData(".")]
    [InlineData("app-other")]
    public void RefusesAnyFolderButTheAuthorisedRoot(string target)
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir["app/sub"]);
        Directory.CreateDirectory(dir["app-other"]);
        Refused(() => InstallationRemoval.DeleteProgramDirectory(Path.Combine(dir.Path, target), dir["app"]));
        Assert.True(Directory.Exists(dir["app/sub"]) && Directory.Exists(dir["app-other"]));
    }

    [Fact]
    public void DeletesAuthorisedRoot()
    {
        using var dir = new TempDir();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(dir["app/a/b"]).FullName, "f.dll"), "x");
        // A trailing separator on the target still matches the authorised root.
        InstallationRemoval.DeleteProgramDirectory(dir["app"] + Path.DirectorySeparatorChar, dir["app"]);
        Assert.False(Directory.Exists(dir["app"]));
        InstallationRemoval.DeleteProgramDirectory(dir["app"], dir["app"]); // already gone: nothing to do
    }

    [Fact]
    public void RefusesLinkInsideAndDeletesNothing()
    {
        using var dir = new TempDir();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(dir["outside"]).FullName, "keep.txt"), "x");
        Directory.CreateDirectory(dir["app/a"]);
        for (int i = 0; i < 20; i++) File.WriteAllText(dir[$"app/a/f{i}.dll"], "x");
        // Twenty files are written before the link, so a deletion that started early would already
        // have removed some of them.
        Directory.CreateSymbolicLink(dir["app/a/link"], dir["outside"]);
        // The whole tree is checked before anything is deleted.
        Refused(() => InstallationRemoval.DeleteProgramDirectory(dir["app"], dir["app"]));
        Assert.True(File.Exists(dir["outside/keep.txt"]));
        // All 21 entries remain: the 20 files and the link.
        Assert.Equal(21, Directory.GetFileSystemEntries(dir["app/a"]).Length);
    }
}

public sealed class UpdateFailureTests
{
    /// <summary>
    /// Prepare and Reopen share the same text. A FileNotFoundException is described like the
    /// install step it happened in, and its category is reported as "io".
    /// </summary>
    [Theory]
    [InlineData(UpdateStep.Download, "io", "baixar a atualização")]
    [InlineData(UpdateStep.Verify, "package", "conferir ou preparar o pacote")]
    [InlineData(UpdateStep.Install, "access", "troca dos arquivos")]
    [InlineData(UpdateStep.Prepare, "network", "concluir a atualização")]
    [InlineData(UpdateStep.Reopen, "other", "concluir a atualização")]
    [InlineData(UpdateStep.Install, "missing", "troca dos arquivos")]
    public void NamesStepAndCategoryWithoutDetails(UpdateStep step, string category, string text)
    {
        // A recognisable message put into every exception, so the last assert can show that no
        // message text leaks.
        const string secret = "/home/secret/token";
        Exception error = category switch
        {
            "io" => new IOException(secret), "package" => new InvalidDataException(secret),
            "access" => new UnauthorizedAccessException(secret), "network" => new HttpRequestException(secret),
            "missing" => new FileNotFoundException(secret), _ => new InvalidOperationException(secret)
        };
        string describe = UpdateFailure.Describe(step, error);
        Assert.Contains(text, describe);
        // The text ends with the step name and the HResult as eight upper-case hex digits, for
        // example Install/0x80070005.
        Assert.EndsWith($"Código: {step}/0x{error.HResult:X8}.", describe);

        string diagnostic = UpdateFailure.Diagnostic(step, error);
        var json = JsonNode.Parse(diagnostic)!;
        // The diagnostic JSON holds exactly a schema of 1, the step name, the category and the
        // same hex code, all compared at once as a tuple.
        Assert.Equal((1, step.ToString(), category == "missing" ? "io" : category, $"0x{error.HResult:X8}"),
            ((int)json["schema"]!, (string?)json["step"], (string?)json["category"], (string?)json["code"]));
        Assert.DoesNotContain("secret", describe + diagnostic);
    }
}
