/*
 * Builds a transport package from enrollment data and keeps it on disk in protected form. The
 * factory supplies a default policy when the server sends none, accepts only one transport order,
 * validates the diagnostics settings and renders one AWG configuration per server. The store
 * serialises the package to JSON, protects it with DpapiProtection, writes it through
 * AtomicEncryptedFile and zeroes both buffers; loading reverses these steps and returns null when
 * no file exists.
 */
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using QuaroMex.Shared;

namespace QuaroMex.Windows.Services;

internal sealed record AwgCandidate(string ServerId, string Configuration);

internal sealed record ClientTransportPackage(
    AwgCandidate[] Awg,
    RealityConfiguration Reality,
    CloakOpenVpnConfiguration CloakOpenvpn,
    TransportPolicyConfiguration Policy,
    string[] Dns,
    int Mtu,
    string[] AllowedIps,
    string? DiagnosticsUrl = null,
    string? DiagnosticsToken = null,
    Dictionary<string, string>? DiagnosticsByServer = null);

internal static class TransportPackageStore
{
    private static string PathName =>
        System.IO.Path.Combine(AppPaths.DataDirectory, "transports.dat");

    internal static async Task SaveAsync(ClientTransportPackage package)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        // The outer finally wipes the clear JSON even if Protect or the write throws.
        var clear = JsonSerializer.SerializeToUtf8Bytes(package);
        try
        {
            var encrypted = DpapiProtection.Protect(
                clear, "iConnectRU transport configuration");
            try
            {
                await AtomicEncryptedFile.WriteAsync(PathName, encrypted);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(encrypted);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    internal static async Task<ClientTransportPackage?> LoadAsync()
    {
        // A missing file yields null; invalid JSON makes Deserialize throw, and the finally still
        // zeroes the clear buffer.
        if (!File.Exists(PathName)) return null;
        var clear = DpapiProtection.Unprotect(await File.ReadAllBytesAsync(PathName));
        try
        {
            return JsonSerializer.Deserialize<ClientTransportPackage>(clear);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }
}

internal static class TransportPackageFactory
{
    internal static ClientTransportPackage Create(
        EnrollmentConfiguration config, string privateKey)
    {
        // This default is used only when the server sends no policy, and its order matches the
        // check below, so it always passes.
        var policy = config.TransportPolicy ?? new(
            ["amneziawg", "vless-reality", "cloak-openvpn"],
            new() { ["amneziawg"] = 18, ["vless-reality"] = 20, ["cloak-openvpn"] = 25 },
            58,
            new() { ["amneziawg"] = 45, ["vless-reality"] = 90, ["cloak-openvpn"] = 120 },
            "https://routes.example/probe");
        // SequenceEqual compares both elements and length, so a reordered, shorter or longer list
        // is rejected.
        if (!policy.Order.SequenceEqual(["amneziawg", "vless-reality", "cloak-openvpn"]))
            throw new InvalidDataException("Сервер вернул неподдерживаемый порядок транспортов");
        var diagnosticsUrl = DiagnosticLog.ValidateUrl(config.DiagnosticsUrl);
        var diagnosticsToken = DiagnosticLog.ValidateToken(config.DiagnosticsToken);
        // At most 64 per-server entries are allowed; a null map counts as zero and stays null in
        // the package.
        if ((config.DiagnosticsByServer?.Count ?? 0) > 64)
            throw new InvalidDataException("Слишком много адресов диагностики");
        var diagnosticsByServer = config.DiagnosticsByServer?.ToDictionary(
            item => item.Key,
            item => DiagnosticLog.ValidateUrl(item.Value).ToString());
        return new(
            ConfigRenderer.RenderAll(config, privateKey)
                .Select(item => new AwgCandidate(item.ServerId, item.Configuration))
                .ToArray(),
            config.Reality, config.CloakOpenvpn, policy,
            config.Dns, config.Mtu, config.AllowedIps,
            diagnosticsUrl.ToString(), diagnosticsToken, diagnosticsByServer);
    }
}
