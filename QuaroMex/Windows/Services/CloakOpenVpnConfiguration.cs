/*
 * Immutable records that System.Text.Json maps to JSON, with each property's key set by
 * JsonPropertyName. CloakOpenVpnConfiguration holds account credentials, a CA certificate and an
 * array of CloakServerConfiguration entries. TransportPolicyConfiguration holds an ordering of
 * transport names, with timeout and cooldown dictionaries keyed by string.
 */
using System.Text.Json;

using System.Text.Json.Serialization;



namespace QuaroMex.Windows.Services;



/// <summary>
/// Port and NumConn are plain ints, so zero or negative values pass deserialization unchecked.
/// </summary>
internal sealed record CloakServerConfiguration(

    [property: JsonPropertyName("serverId")] string ServerId,

    [property: JsonPropertyName("address")] string Address,

    [property: JsonPropertyName("port")] int Port,

    [property: JsonPropertyName("publicKey")] string PublicKey,

    [property: JsonPropertyName("serverName")] string ServerName,

    [property: JsonPropertyName("browserSig")] string BrowserSig,

    [property: JsonPropertyName("numConn")] int NumConn,

    [property: JsonPropertyName("probeUrl")] string ProbeUrl);



internal sealed record CloakOpenVpnConfiguration(

    [property: JsonPropertyName("uid")] string Uid,

    [property: JsonPropertyName("username")] string Username,

    [property: JsonPropertyName("password")] string Password,

    [property: JsonPropertyName("caCertificate")] string CaCertificate,

    [property: JsonPropertyName("servers")] CloakServerConfiguration[] Servers);



internal sealed record TransportPolicyConfiguration(

    [property: JsonPropertyName("order")] string[] Order,

    [property: JsonPropertyName("attemptTimeoutSeconds")] Dictionary<string, int> AttemptTimeoutSeconds,

    [property: JsonPropertyName("totalTimeoutSeconds")] int TotalTimeoutSeconds,

    [property: JsonPropertyName("cooldownSeconds")] Dictionary<string, int> CooldownSeconds,

    [property: JsonPropertyName("probeUrl")] string ProbeUrl);
