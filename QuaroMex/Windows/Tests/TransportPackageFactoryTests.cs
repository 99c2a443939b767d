/*
 * Tests that TransportPackageFactory renders one configuration per server in order, with the exact
 * primary text, and fills in the default transport order and diagnostics address. They also check
 * that it throws InvalidDataException for a reordered policy, a non-HTTPS or user-info diagnostics
 * address, a token containing white space, or 65 per-server diagnostics entries. One shared
 * configuration is reused, and each bad case changes a single field with "with".
 */
using System.Text.Json;
using QuaroMex.Windows.Services;

namespace QuaroMex.Windows.Tests;

public sealed class TransportPackageFactoryTests
{
    private static readonly EnrollmentConfiguration Configuration = new(
        "10.8.0.2/32", ["10.8.0.1", "10.8.0.3"], 1280,
        new() { ["Jc"] = JsonDocument.Parse("4").RootElement, ["H1"] = JsonDocument.Parse("\"1234\"").RootElement },
        "primaryPublic=", "primaryShared=", ["0.0.0.0/0"], "primary.example:51820", 25,
        AwgServers: [new("backup", "backup.example:51820", "backupPublic=", "backupShared=")]);

    [Fact]
    public void Create_rendersPrimaryAndAlternativeServers()
    {
        var package = TransportPackageFactory.Create(Configuration, "clientPrivate=");

        Assert.Equal(["primary", "backup"], package.Awg.Select(item => item.ServerId));
        // The raw literal ends with "PersistentKeepalive = 25\n", and its line endings are
        // normalized to "\n" to match the renderer on any platform.
        Assert.Equal("""
            [Interface]
            PrivateKey = clientPrivate=
            Address = 10.8.0.2/32
            DNS = 10.8.0.1, 10.8.0.3
            MTU = 1280
            Jc = 4
            H1 = 1234

            [Peer]
            PublicKey = primaryPublic=
            PresharedKey = primaryShared=
            AllowedIPs = 0.0.0.0/0
            Endpoint = primary.example:51820
            PersistentKeepalive = 25

            """.ReplaceLineEndings("\n"), package.Awg[0].Configuration);
        Assert.Contains("PublicKey = backupPublic=\nPresharedKey = backupShared=\n", package.Awg[1].Configuration);
        Assert.Contains("Endpoint = backup.example:51820\n", package.Awg[1].Configuration);
        // With no policy in the configuration, the package takes this default order and the
        // built-in diagnostics address.
        Assert.Equal(["amneziawg", "vless-reality", "cloak-openvpn"], package.Policy.Order);
        Assert.Equal("https://enroll.vpn-service.example/v1/diagnostics", package.DiagnosticsUrl);
    }

    [Fact]
    public void Create_refusesAnotherOrderAndBadDiagnostics()
    {
        // Same entries as the default order, with the first two swapped.
        var reordered = new TransportPolicyConfiguration(["vless-reality", "amneziawg", "cloak-openvpn"], [], 58, [], "https://probe.example/");
        var tooMany = Enumerable.Range(0, 65).ToDictionary(index => "server-" + index, _ => "https://diag.example/v1");

        // Each variant changes one field of an otherwise valid configuration.
        foreach (var configuration in new[]
                 {
                     Configuration with { TransportPolicy = reordered },
                     Configuration with { DiagnosticsUrl = "http://diag.example/v1" },
                     Configuration with { DiagnosticsUrl = "https://user@diag.example/v1" },
                     Configuration with { DiagnosticsToken = "two words" },
                     Configuration with { DiagnosticsByServer = tooMany }
                 })
        {
            Assert.Throws<InvalidDataException>(() => TransportPackageFactory.Create(configuration, "clientPrivate="));
        }
    }
}
