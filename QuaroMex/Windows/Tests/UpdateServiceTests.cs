/*
 * Tests UpdateService with a fake HTTP handler and a P-256 key whose public half the service
 * trusts. Manifests are signed over the normalized version, the absolute URL and the lowercase
 * hash, joined by "\n". The check must offer only a newer signed version, and must reject a wrong
 * signer, another host or a non-hex hash. The download must write the exact body, report 100 last,
 * and throw on a hash mismatch without leaving its temporary file.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using QuaroMex.Windows.Services;

namespace QuaroMex.Windows.Tests;

public sealed class UpdateServiceTests
{
    /// <summary>
    /// Answers every request from the callback, so no network is used.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }

    /// <summary>
    /// Keeps every progress value so the last one can be checked.
    /// </summary>
    private sealed class Recorder : IProgress<int>
    {
        internal List<int> Values { get; } = [];
        public void Report(int value) => Values.Add(value);
    }

    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Sixty-four lowercase hex digits, the form of a SHA-256 hash.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    private static object Manifest(string version, string url = "https://updates.example/Install-iConnectRU.exe", string? hash = null, ECDsa? signer = null)
    {
        hash ??= Hash;
        // Signs normalized forms, so a manifest that gives the hash in uppercase still verifies.
        var payload = Encoding.UTF8.GetBytes($"{Version.Parse(version)}\n{new Uri(url).AbsoluteUri}\n{hash.ToLowerInvariant()}");
        return new { version, url, sha256 = hash, signature = Convert.ToBase64String((signer ?? Key).SignData(payload, HashAlgorithmName.SHA256)) };
    }

    private static UpdateService Service(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        new(new HttpClient(new Handler(answer)), Key.ExportSubjectPublicKeyInfo());

    private static UpdateService Offering(object manifest) =>
        Service(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(manifest) });

    [Fact]
    public async Task CheckAsync_offersASignedNewerVersionOnly()
    {
        // The uppercase hash is accepted and returned in lowercase, as the expected AppUpdate
        // shows.
        var update = await Offering(Manifest("0.2.0", hash: Hash.ToUpperInvariant())).CheckAsync();
        Assert.Equal(new AppUpdate("0.2.0", new Uri("https://updates.example/Install-iConnectRU.exe"), Hash), update);
        Assert.Null(await Offering(Manifest("0.1.0.0")).CheckAsync());
    }

    [Fact]
    public async Task CheckAsync_refusesBadSignatureHostAndHash()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The second and third manifests carry valid signatures over their own payloads, so host
        // and hash are rejected by separate checks.
        foreach (var manifest in new[]
                 {
                     Manifest("0.2.0", signer: otherKey),
                     Manifest("0.2.0", url: "https://downloads.example/Install-iConnectRU.exe"),
                     Manifest("0.2.0", hash: new string('g', 64))
                 })
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => Offering(manifest).CheckAsync());
        }
    }

    [Fact]
    public async Task DownloadAsync_reportsProgressAndChecksTheHash()
    {
        var body = new byte[300_000];
        Random.Shared.NextBytes(body);
        var service = Service(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        var uri = new Uri("https://updates.example/Install-iConnectRU.exe");
        var progress = new Recorder();

        // The expected hash is lowercase hex of the body.
        var path = await service.DownloadAsync(new AppUpdate("0.2.0", uri, Convert.ToHexStringLower(SHA256.HashData(body))), progress);
        try
        {
            Assert.Equal(body, await File.ReadAllBytesAsync(path));
            Assert.Equal(100, progress.Values[^1]);
        }
        finally
        {
            File.Delete(path);
        }

        // A random version keeps the file-name pattern below from matching files left by other
        // runs. The mismatched hash must throw and also delete the downloaded file.
        var version = "0.0." + Random.Shared.Next(1_000_000);
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(new AppUpdate(version, uri, Hash)));
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), $"Install-iConnectRU-{version}-*.exe"));
    }
}
