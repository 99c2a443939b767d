/*
 * Checks a fixed HTTPS endpoint for a signed update manifest, downloads the installer it names and
 * launches it. CheckAsync validates the manifest fields and verifies an ECDSA signature over the
 * version, URL and hash using an embedded public key. It returns an AppUpdate only when that
 * version is newer than the running assembly. DownloadAsync streams the file from that AppUpdate
 * to a unique temp path and compares its SHA-256 with the signed hash, deleting the file on any
 * failure. StartInstaller runs the returned path, and one shared HttpClient serves both network
 * calls.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace QuaroMex.Windows.Services;

internal sealed record AppUpdate(string Version, Uri DownloadUrl, string Sha256);

internal sealed class UpdateService
{
    private const string UpdateEndpoint = "https://updates.example/windows?update=1";
    private const string UpdatePublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECVWu2C5O72ceAChv75aXZy9oi6fY1DYpNmdlo5C8xLG5OMYIthjO0xIWyXFCkZRViHgRtVgdjGOnQjerw0eqeA==";

    private readonly HttpClient _httpClient;
    private readonly byte[] _updatePublicKey;

    internal static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// Both arguments are optional so a caller can supply its own client or key; otherwise a client
    /// with a ten-minute timeout, which also bounds the whole download, and the embedded key are
    /// used.
    /// </summary>
    public UpdateService(HttpClient? httpClient = null, byte[]? updatePublicKey = null)
    {
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _updatePublicKey = updatePublicKey ?? Convert.FromBase64String(UpdatePublicKeyBase64);
    }

    public async Task<AppUpdate?> CheckAsync(CancellationToken cancellationToken = default)
    {
        var manifest = await _httpClient.GetFromJsonAsync<UpdateManifest>(UpdateEndpoint, cancellationToken)
            ?? throw new InvalidDataException("Сервер вернул пустое описание обновления");
        // Any failing check rejects the manifest with the same error: the URL must be absolute
        // HTTPS on the expected host, and the hash exactly 64 hex characters, that is 32 bytes.
        if (!Version.TryParse(manifest.Version, out var latestVersion)
            || !Uri.TryCreate(manifest.Url, UriKind.Absolute, out var downloadUrl)
            || downloadUrl.Scheme != Uri.UriSchemeHttps
            || !downloadUrl.Host.Equals("updates.example", StringComparison.OrdinalIgnoreCase)
            || manifest.Sha256.Length != 64
            || !manifest.Sha256.All(Uri.IsHexDigit)
            || string.IsNullOrWhiteSpace(manifest.Signature))
        {
            throw new InvalidDataException("Сервер вернул некорректное описание обновления");
        }

        var sha256 = manifest.Sha256.ToLowerInvariant();
        byte[] signature;
        try { signature = Convert.FromBase64String(manifest.Signature); }
        catch (FormatException ex) { throw new InvalidDataException("Подпись обновления имеет неверный формат", ex); }
        // The signed text is the normalized version, the absolute URL and the lowercased hash
        // joined by newlines, so the signer must produce exactly this form, for example version
        // 1.2.3 gives a first line of "1.2.3".
        var signedPayload = Encoding.UTF8.GetBytes($"{latestVersion}\n{downloadUrl.AbsoluteUri}\n{sha256}");
        using var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(_updatePublicKey, out _);
        if (!publicKey.VerifyData(signedPayload, signature, HashAlgorithmName.SHA256))
            throw new InvalidDataException("Подпись обновления не прошла проверку");
        // A verified manifest with an equal or older version yields null rather than an error;
        // CurrentVersion falls back to 0.0 when the assembly has no version.
        return latestVersion > CurrentVersion ? new AppUpdate(latestVersion.ToString(), downloadUrl, sha256) : null;
    }

    public async Task<string> DownloadAsync(AppUpdate update, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // The GUID suffix gives each download a fresh path, and the CreateNew mode below fails
        // instead of overwriting an existing file.
        var destination = Path.Combine(Path.GetTempPath(), $"Install-iConnectRU-{update.Version}-{Guid.NewGuid():N}.exe");
        try
        {
            using var response = await _httpClient.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var totalBytes = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[128 * 1024];
                long receivedBytes = 0;
                int lastPercentage = -1;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    receivedBytes += read;
                    // Progress is reported only when the server sends a positive Content-Length,
                    // and only when the whole percentage changes; for example 50 of 200 bytes
                    // gives 25, and Math.Min caps it at 100 if more bytes arrive than announced.
                    if (totalBytes is > 0)
                    {
                        var percentage = (int)Math.Min(100, receivedBytes * 100 / totalBytes.Value);
                        if (percentage != lastPercentage)
                        {
                            progress?.Report(percentage);
                            lastPercentage = percentage;
                        }
                    }
                }
            }
            // The write stream was closed by the block above, so the hash covers the complete
            // file.
            await using var downloaded = File.OpenRead(destination);
            var checksum = await SHA256.HashDataAsync(downloaded, cancellationToken);
            if (!CryptographicOperations.FixedTimeEquals(checksum, Convert.FromHexString(update.Sha256)))
                throw new InvalidDataException("Проверка целостности обновления не пройдена");
            return destination;
        }
        catch
        {
            // Any failure, including cancellation or a hash mismatch, removes the partial file
            // before rethrowing; a failed delete is ignored so the original exception propagates.
            try { File.Delete(destination); } catch { }
            throw;
        }
    }

    public static void StartInstaller(string installerPath)
    {
        // UseShellExecute lets the path be launched through the shell, and the current process id
        // is passed after --wait-pid.
        var startInfo = new ProcessStartInfo(installerPath)
        {
            UseShellExecute = true,
            ArgumentList = { "--update", "--wait-pid", Environment.ProcessId.ToString(CultureInfo.InvariantCulture) }
        };
        // Process.Start returns null when no new process was started, which is treated as failure.
        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("Не удалось запустить обновление");
    }

    private sealed record UpdateManifest(string Version, string Url, string Sha256, string Signature);
}
