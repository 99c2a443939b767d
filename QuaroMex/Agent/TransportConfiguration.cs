/*
 * Immutable records hold a client's transport package: AWG candidates, a Reality setting, a
 * Cloak/OpenVPN setting with its servers, and a policy with an order, timeouts, cooldowns and a
 * probe URL, plus shared DNS, MTU and allowed IPs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaroMex.Agent;

internal sealed record CloakOpenVpnConfiguration(
    string Uid,
    string Username,
    string Password,
    string CaCertificate,
    CloakServerConfiguration[] Servers);

/// <summary>
/// Per-attempt timeouts and cooldowns are whole seconds keyed by string, beside one overall total.
/// </summary>
internal sealed record TransportPolicyConfiguration(
    string[] Order,
    Dictionary<string, int> AttemptTimeoutSeconds,
    int TotalTimeoutSeconds,
    Dictionary<string, int> CooldownSeconds,
    string ProbeUrl);

internal sealed record AwgCandidate(string ServerId, string Configuration);

internal sealed record ClientTransportPackage(
    AwgCandidate[] Awg,
    RealityConfiguration Reality,
    CloakOpenVpnConfiguration CloakOpenvpn,
    TransportPolicyConfiguration Policy,
    string[] Dns,
    int Mtu,
    string[] AllowedIps);
