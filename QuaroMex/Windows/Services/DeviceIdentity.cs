/*
 * Loads this installation's id and key pair from an encrypted file in the data folder, or creates
 * and saves them on first run. ConfigRenderer turns enrollment settings and the client's private
 * key into configuration text, one per server. An existing file is only read, never replaced: a
 * null parse throws instead of making a new key. Plaintext JSON bytes are zeroed after each read
 * or write, although the returned record still holds the key as strings.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using QuaroMex.Shared;

namespace QuaroMex.Windows.Services;

/// <summary>
/// This installation's id and X25519 key pair (base64), created once and kept in identity.dat
/// through DPAPI.
/// </summary>
internal sealed record DeviceIdentity(string InstallationId, string PublicKey, string PrivateKey)
{
    private static string PathName => Path.Combine(AppPaths.DataDirectory, "identity.dat");

    internal static async Task<DeviceIdentity> LoadOrCreateAsync()
    {
        if (File.Exists(PathName))
        {
            var clear = DpapiProtection.Unprotect(await File.ReadAllBytesAsync(PathName));
            try
            {
                return JsonSerializer.Deserialize<DeviceIdentity>(clear)
                    ?? throw new InvalidDataException("Повреждён файл устройства");
            }
            finally
            {
                // Runs even when deserialization throws, so the decrypted JSON is cleared on both
                // paths.
                CryptographicOperations.ZeroMemory(clear);
            }
        }

        // The public key is derived from the private one, and both are stored as base64 of their
        // raw encodings. The id is a new GUID in "N" format, 32 hex digits without hyphens.
        var privateKey = new X25519PrivateKeyParameters(new SecureRandom());
        var identity = new DeviceIdentity(Guid.NewGuid().ToString("N"),
            Convert.ToBase64String(privateKey.GeneratePublicKey().GetEncoded()),
            Convert.ToBase64String(privateKey.GetEncoded()));
        // The bytes are zeroed in the finally below. Protect receives these bytes and returns its
        // own result, which is what gets written.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(identity);
        try
        {
            await AtomicEncryptedFile.WriteAsync(PathName, DpapiProtection.Protect(bytes, "iConnectRU device identity"));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
        return identity;
    }
}

internal static class ConfigRenderer
{
    /// <summary>
    /// One AmneziaWG configuration per server: the top-level one as "primary", then each
    /// awg_servers entry with its own endpoint and keys.
    /// </summary>
    internal static IEnumerable<(string ServerId, string Configuration)> RenderAll(EnrollmentConfiguration config, string privateKey)
    {
        // The top-level server always comes first under the fixed id "primary", so index 0 of the
        // result is that server. A null AwgServers list yields only this one entry.
        yield return ("primary", Render(config, privateKey, config.Endpoint, config.ServerPublicKey, config.PresharedKey));
        foreach (var server in config.AwgServers ?? [])
            yield return (server.ServerId, Render(config, privateKey, server.Endpoint, server.ServerPublicKey, server.PresharedKey));
    }

    private static string Render(EnrollmentConfiguration config, string privateKey, string endpoint, string publicKey, string presharedKey)
    {
        // Every line ends with "\n" whatever the platform, which the tests compare against
        // exactly.
        var text = new StringBuilder()
            .Append("[Interface]\n")
            .Append($"PrivateKey = {privateKey}\n")
            .Append($"Address = {config.ClientAddress}\n")
            .Append($"DNS = {string.Join(", ", config.Dns)}\n")
            .Append($"MTU = {config.Mtu}\n");
        foreach (var (key, value) in config.Obfuscation)
            text.Append($"{key} = {(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText())}\n");
        return text
            .Append("\n[Peer]\n")
            .Append($"PublicKey = {publicKey}\n")
            .Append($"PresharedKey = {presharedKey}\n")
            .Append($"AllowedIPs = {string.Join(", ", config.AllowedIps)}\n")
            .Append($"Endpoint = {endpoint}\n")
            .Append($"PersistentKeepalive = {config.PersistentKeepalive}\n")
            .ToString();
    }
}
