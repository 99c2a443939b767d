/*
 * Pins how the agent binds the client's package and the text it generates from it. A fixed JSON
 * package is bound once through ReadPackage. It is then fed to the AllowedIPs rewrite and to the
 * Xray and OpenVPN configuration builders. Their output is either parsed as JSON or split into
 * lines, then checked field by field.
 */
using System.Text.Json;

namespace QuaroMex.Agent.Tests;

public sealed class TunnelControllerTests
{
    /// <summary>
    /// A package as the client's default serializer writes it: PascalCase at the top, the nested
    /// records under their own names.
    /// </summary>
    private const string PackageJson = """
        {"Awg":[{"ServerId":"primary","Configuration":"[Interface]\nPrivateKey = key\n\n[Peer]\nAllowedIPs = 0.0.0.0/0\r\nEndpoint = awg.example:51820\n"}],
         "Reality":{"id":"0b0c0d0e-0000-4000-8000-000000000001","flow":"xtls-rprx-vision","servers":[
           {"server_id":"reality-1","address":"reality.example","port":443,"server_name":"www.example","password":"secret",
            "short_id":"ab12","fingerprint":"chrome","spider_x":"/","probe_url":null}]},
         "CloakOpenvpn":{"uid":"uid==","username":"family","password":"pass","caCertificate":"-----BEGIN CERTIFICATE-----\nCA\n-----END CERTIFICATE-----\n",
           "servers":[{"serverId":"cloak-1","address":"cloak.example","port":443,"publicKey":"pub==","serverName":"www.example",
            "browserSig":"chrome","numConn":4,"probeUrl":"https://probe.example/"}]},
         "Policy":{"order":["amneziawg","vless-reality","cloak-openvpn"],"attemptTimeoutSeconds":{"amneziawg":18},
           "totalTimeoutSeconds":58,"cooldownSeconds":{"amneziawg":45},"probeUrl":"https://routes.example/probe"},
         "Dns":["10.8.0.1"],"Mtu":1280,"AllowedIps":["0.0.0.0/0"],"DiagnosticsUrl":"https://diag.example/v1","DiagnosticsToken":null}
        """;

    /// <summary>
    /// Bound once for the class. If binding throws, the type initializer fails and every test that
    /// touches Package fails with it.
    /// </summary>
    private static readonly ClientTransportPackage Package = TunnelController.ReadPackage(PackageJson);

    [Fact]
    public void ReadPackage_bindsWhatTheClientWrites()
    {
        Assert.Equal("primary", Package.Awg[0].ServerId);
        Assert.Equal("ab12", Package.Reality.Servers[0].ShortId);
        Assert.Equal("family", Package.CloakOpenvpn.Username);
        Assert.Equal("pub==", Package.CloakOpenvpn.Servers[0].PublicKey);
        // The attempt timeouts bind as a dictionary keyed by transport name, the key
        // RunPolicyAsync looks up.
        Assert.Equal(18, Package.Policy.AttemptTimeoutSeconds["amneziawg"]);
        Assert.Equal(["10.8.0.1"], Package.Dns);
    }

    [Fact]
    public void ReplaceAllowedIps_rewritesOnlyTheAllowedIpsLine()
    {
        // The sample mixes \n and \r\n line ends. The expected text shows that the match stops
        // before \r, so the line ending and the Endpoint line stay intact. Routes are joined with
        // a comma and a space.
        var text = TunnelController.ReplaceAllowedIps(Package.Awg[0].Configuration, ["10.0.0.0/8", "192.0.2.0/24"]);
        Assert.Equal("[Interface]\nPrivateKey = key\n\n[Peer]\nAllowedIPs = 10.0.0.0/8, 192.0.2.0/24\r\nEndpoint = awg.example:51820\n", text);
    }

    [Fact]
    public void CreateXrayConfiguration_joinsTunInboundAndRealityOutbound()
    {
        // A single route is passed, so the tun routing table must hold that route and not the
        // package's AllowedIps.
        using var json = JsonDocument.Parse(TunnelController.CreateXrayConfiguration(Package, Package.Reality.Servers[0], ["10.0.0.0/8"]));
        var tun = json.RootElement.GetProperty("inbounds")[0];
        Assert.Equal("tun", tun.GetProperty("protocol").GetString());
        Assert.Equal(1280, tun.GetProperty("settings").GetProperty("mtu").GetInt32());
        Assert.Equal("10.0.0.0/8", tun.GetProperty("settings").GetProperty("autoSystemRoutingTable")[0].GetString());
        var vless = json.RootElement.GetProperty("outbounds")[0];
        var user = vless.GetProperty("settings").GetProperty("vnext")[0].GetProperty("users")[0];
        Assert.Equal("0b0c0d0e-0000-4000-8000-000000000001", user.GetProperty("id").GetString());
        Assert.Equal("xtls-rprx-vision", user.GetProperty("flow").GetString());
        var reality = vless.GetProperty("streamSettings").GetProperty("realitySettings");
        Assert.Equal("secret", reality.GetProperty("password").GetString());
        Assert.Equal("ab12", reality.GetProperty("shortId").GetString());
    }

    [Fact]
    public void CreateOpenVpnConfiguration_routesDnsAndQuotedRouteUp()
    {
        var text = TunnelController.CreateOpenVpnConfiguration(Package.CloakOpenvpn, "40001", @"C:\ProgramData\iConnectRU\runtime\auth.txt",
            ["10.0.0.0/8", "192.0.2.0/24"], Package.Dns, @"C:\Program Files\iConnectRU\iConnectRU.Agent.exe", "0123456789abcdef0123456789abcdef");
        // Splitting on Environment.NewLine matches the builder's AppendLine, so each expected
        // string must equal a whole line.
        var lines = text.Split(Environment.NewLine);
        Assert.Contains("remote 127.0.0.1 40001", lines);
        Assert.Contains("-----BEGIN CERTIFICATE-----", lines);
        Assert.Contains("route 10.0.0.0 255.0.0.0", lines);
        Assert.Contains("route 192.0.2.0 255.255.255.0", lines);
        Assert.Contains("dhcp-option DNS 10.8.0.1", lines);
        // Each backslash of the auth path is doubled, and the path is wrapped in quotes.
        Assert.Contains(@"auth-user-pass ""C:\\ProgramData\\iConnectRU\\runtime\\auth.txt""", lines);
        // The agent path is quoted once and then the whole command is quoted again. Its
        // backslashes therefore end up quadrupled and its inner quotes escaped, and the session id
        // follows the flag inside the outer quotes.
        Assert.Contains(@"route-up ""\""C:\\\\Program Files\\\\iConnectRU\\\\iConnectRU.Agent.exe\"" --openvpn-route-up 0123456789abcdef0123456789abcdef""", lines);
    }
}
