/*
 * Immutable records onto which System.Text.Json maps the snake_case keys of an enrollment payload,
 * one record per JSON object. The top-level record holds one tunnel's address, keys and endpoint,
 * plus optional groups of further servers. Each nested record mirrors an object inside that
 * payload. Keys bind through the JsonPropertyName strings, not the C# names, so changing one of
 * those strings changes which key is read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaroMex.Windows.Services
{
    internal sealed record EnrollmentConfiguration(
        [property: JsonPropertyName("client_address")] string ClientAddress,
        [property: JsonPropertyName("dns")] string[] Dns,
        [property: JsonPropertyName("mtu")] int Mtu,
        [property: JsonPropertyName("obfuscation")] System.Collections.Generic.Dictionary<string, JsonElement> Obfuscation,
        [property: JsonPropertyName("server_public_key")] string ServerPublicKey,
        [property: JsonPropertyName("preshared_key")] string PresharedKey,
        [property: JsonPropertyName("allowed_ips")] string[] AllowedIps,
        [property: JsonPropertyName("endpoint")] string Endpoint,
        [property: JsonPropertyName("persistent_keepalive")] int PersistentKeepalive,
        [property: JsonPropertyName("awg_servers")] AwgServerConfiguration[]? AwgServers = null,
        [property: JsonPropertyName("reality")] RealityConfiguration? Reality = null,
        [property: JsonPropertyName("cloak_openvpn")] CloakOpenVpnConfiguration? CloakOpenvpn = null,
        [property: JsonPropertyName("transport_policy")] TransportPolicyConfiguration? TransportPolicy = null,
        [property: JsonPropertyName("diagnostics_url")] string? DiagnosticsUrl = null,
        [property: JsonPropertyName("diagnostics_token")] string? DiagnosticsToken = null,
        [property: JsonPropertyName("diagnostics_by_server")] System.Collections.Generic.Dictionary<string, string>? DiagnosticsByServer = null);

    /// <summary>
    /// Each entry carries only an identifier, endpoint and key pair. It has no MTU, DNS or
    /// allowed-IP fields of its own.
    /// </summary>
    internal sealed record AwgServerConfiguration(
        [property: JsonPropertyName("server_id")] string ServerId,
        [property: JsonPropertyName("endpoint")] string Endpoint,
        [property: JsonPropertyName("server_public_key")] string ServerPublicKey,
        [property: JsonPropertyName("preshared_key")] string PresharedKey);

    /// <summary>
    /// SpiderX and ProbeUrl are the only nullable members here, but unlike the optional top-level
    /// fields they have no default value.
    /// </summary>
    internal sealed record RealityServerConfiguration(
        [property: JsonPropertyName("server_id")] string ServerId,
        [property: JsonPropertyName("address")] string Address,
        [property: JsonPropertyName("port")] int Port,
        [property: JsonPropertyName("server_name")] string ServerName,
        [property: JsonPropertyName("password")] string Password,
        [property: JsonPropertyName("short_id")] string ShortId,
        [property: JsonPropertyName("fingerprint")] string Fingerprint,
        [property: JsonPropertyName("spider_x")] string? SpiderX,
        [property: JsonPropertyName("probe_url")] string? ProbeUrl);

    /// <summary>
    /// Flow is set once for the whole group, while each element of Servers supplies its own
    /// address, port and credentials.
    /// </summary>
    internal sealed record RealityConfiguration(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("flow")] string Flow,
        [property: JsonPropertyName("servers")] RealityServerConfiguration[] Servers);
}
