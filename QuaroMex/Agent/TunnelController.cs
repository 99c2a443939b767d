/*
 * Runs the VPN side of the agent. Pipe commands reach HandleAsync, which stores the transport
 * package and routes. On connect it takes down whatever is up and walks the policy's transports,
 * starting each candidate and probing traffic through its adapter until one passes. Connect,
 * install, disconnect and recovery all hold one semaphore, and a per-session cancellation source
 * lets a newer connect or a disconnect cancel an older attempt and its monitor. The monitor polls
 * the active tunnel, reruns the policy when it drops, and leaves a diagnostic for the client if
 * that fails.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TimeoutException = System.TimeoutException;
using QuaroMex.Shared;

namespace QuaroMex.Agent;

/// <summary>
/// Made when an automatic reconnect fails. It holds a random id that the client acknowledges, the
/// servers tried and the last error's message.
/// </summary>
internal sealed record RecoveryDiagnostic(string Id, string[] Targets, string Reason);

/// <summary>
/// One reply line, in the shape AgentClient reads.
/// </summary>
internal sealed record AgentResponse(bool Success, bool Connected, string? Error,
    bool Progress = false, string? Stage = null, string? DiagnosticTarget = null,
    RecoveryDiagnostic? RecoveryFailure = null);

/// <summary>
/// The one object behind the pipe commands: the package and routes the client sent, the transport
/// that is up, connect and disconnect, the monitor, the pending recovery diagnostic and the
/// cooldowns.
/// </summary>
internal sealed class TunnelController
{
    /// <summary>
    /// Used as the data folder name, the configuration file name, the DPAPI description, the
    /// adapter name and the uninstall argument, so all of these move together.
    /// </summary>
    private const string TunnelName = "iConnectRU";
    /// <summary>
    /// The service whose status and start type ReadPhase and ReadStartMode query.
    /// </summary>
    private const string TunnelService = "AmneziaWGTunnel$" + TunnelName;
    private const string XrayInterface = "iConnectRU-xray";
    /// <summary>
    /// Case-insensitive, so camelCase and PascalCase keys in the package both bind.
    /// </summary>
    private static readonly JsonSerializerOptions PackageOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Serialises connect, install, disconnect and monitor recovery. Status, configure,
    /// update-routes and heartbeat run without it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// The UTC time until which RunPolicyAsync skips a transport. It is set after all of that
    /// transport's candidates fail.
    /// </summary>
    private readonly Dictionary<string, DateTime> _cooldownUntil = [];
    private ClientTransportPackage? _package;
    /// <summary>
    /// Null means the package's AllowedIps are used. Update-routes sets it.
    /// </summary>
    private string[]? _routes;
    private Tunnel? _active;
    /// <summary>
    /// Replaced on each connect and install. Cancelling the old source ends that session's attempt
    /// and its monitor.
    /// </summary>
    private CancellationTokenSource _session = new();
    /// <summary>
    /// Stays until the client acknowledges its id; a later failed recovery overwrites it.
    /// </summary>
    private RecoveryDiagnostic? _pendingRecovery;

    /// <summary>
    /// What is up: the AmneziaWG tunnel service, or the core processes of another transport.
    /// </summary>
    private sealed record Tunnel(string Transport, OwnedCommand.CoreProcess[] Processes);

    /// <summary>
    /// Start brings up one server and returns its adapter. It adds each core process it launches to
    /// the list, so a failed attempt can stop them.
    /// </summary>
    private sealed record Candidate(string ServerId, string? ProbeUrl,
        Func<List<OwnedCommand.CoreProcess>, CancellationToken, Task<VpnProbeInterface>> Start);

    private static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TunnelName);
    /// <summary>
    /// The runtime folder is the folder of the OpenVPN report, so the Xray, Cloak and OpenVPN files
    /// sit beside it.
    /// </summary>
    private static string RuntimeDirectory => Path.GetDirectoryName(OpenVpnInterfaceReport.ReportPath)!;
    private static string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    private static string AmneziaWgPath => Path.Combine(ProgramFiles, "AmneziaWG", "amneziawg.exe");

    /// <summary>
    /// True from Activate until TakeDownAsync clears the tunnel; a tunnel that is still starting
    /// does not count.
    /// </summary>
    internal bool IsConnected => _active is not null;

    /// <summary>
    /// Commands other than status, has-tunnel, heartbeat and unknown ones fall through to a plain
    /// success carrying the connected state. Exceptions go back to ServeAsync, which turns them
    /// into an error reply.
    /// </summary>
    internal async Task<AgentResponse> HandleAsync(string command, string? argument, Func<string, string, Task> progress)
    {
        switch (command)
        {
            case "status":
                return new(true, IsConnected, null);
            case "has-tunnel":
                return new(true, this.IsInstalled(), null);
            case "configure":
                // A bad package, or the JSON literal null, throws here and leaves the previous
                // package in place.
                _package = ReadPackage(argument ?? "");
                break;
            case "update-routes":
                _routes = (argument ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                break;
            case "install":
                await InstallAsync(argument ?? "");
                break;
            case "connect":
                await ConnectAsync(progress);
                break;
            case "disconnect":
                await DisconnectAsync();
                break;
            case "heartbeat":
                // The pending recovery failure reaches the client only through heartbeat replies.
                return new(true, IsConnected, null, RecoveryFailure: _pendingRecovery);
            case "ack-recovery-diagnostic":
                // Only an id equal to the pending one clears it, so a stale acknowledgement does
                // not clear a newer failure.
                if (_pendingRecovery?.Id == argument) _pendingRecovery = null;
                break;
            default:
                return new(false, IsConnected, "Неизвестная команда: " + command);
        }
        return new(true, IsConnected, null);
    }

    /// <summary>
    /// The package as the client's default serializer writes it; the nested records bind by their
    /// own names, case-insensitively.
    /// </summary>
    internal static ClientTransportPackage ReadPackage(string json) =>
        JsonSerializer.Deserialize<ClientTransportPackage>(json, PackageOptions)
        ?? throw new InvalidDataException("Пустая конфигурация VPN");

    internal async Task ConnectAsync(Func<string, string, Task>? progress)
    {
        // Restart runs before the lock wait so that a connect or monitor holding the lock for the
        // old session is cancelled and releases the lock.
        var session = Restart();
        await _lock.WaitAsync();
        try
        {
            await TakeDownAsync();
            // A fresh list: a user connect does not report which servers it tried.
            await RunPolicyAsync(progress, [], session);
        }
        catch (OperationCanceledException) when (session.IsCancellationRequested)
        {
            // AgentClient recognises a user cancel by exactly this text.
            throw new OperationCanceledException("Подключение отменено");
        }
        finally
        {
            _lock.Release();
        }
    }

    internal async Task DisconnectAsync()
    {
        // Cancels without replacing the source. Waits that watch the old session end at once until
        // the next connect or install calls Restart.
        _session.Cancel();
        await _lock.WaitAsync();
        try { await TakeDownAsync(); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Brings the AmneziaWG tunnel up from the given configuration: no fallback and no probe.
    /// </summary>
    private async Task InstallAsync(string configuration)
    {
        // Same order as ConnectAsync: cancel the old session, then wait for the lock.
        var session = Restart();
        await _lock.WaitAsync();
        try
        {
            await TakeDownAsync();
            // No processes, because this tunnel runs as a Windows service and stopping it means
            // uninstalling that service.
            var tunnel = new Tunnel("amneziawg", []);
            // On failure, a partly installed service is removed before the error goes back to the
            // client.
            try { await StartAmneziaWgAsync(configuration, session); }
            catch { await StopAsync(tunnel); throw; }
            // No traffic probe here: the tunnel is marked up as soon as the service runs and its
            // adapter appears.
            Activate(tunnel, session);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Swaps in the new source and cancels the old one in one exchange, then returns the new
    /// session's token.
    /// </summary>
    private CancellationToken Restart()
    {
        var next = new CancellationTokenSource();
        Interlocked.Exchange(ref _session, next).Cancel();
        return next.Token;
    }

    /// <summary>
    /// Tries the transports in policy order, skipping those still cooling down, and each
    /// transport's candidates in turn. Every server tried is added to attempted.
    /// </summary>
    private async Task RunPolicyAsync(Func<string, string, Task>? progress, List<string> attempted, CancellationToken session)
    {
        var package = _package ?? throw new InvalidOperationException("Конфигурация VPN не получена");
        var policy = package.Policy;
        // The total deadline covers every transport and candidate. Each attempt gets its own
        // deadline linked to it.
        using var total = CancellationTokenSource.CreateLinkedTokenSource(session);
        total.CancelAfter(TimeSpan.FromSeconds(policy.TotalTimeoutSeconds));
        Exception? lastError = null;
        foreach (var transport in policy.Order)
        {
            // A missing key gives DateTime.MinValue, so a transport that never failed is always
            // eligible.
            if (_cooldownUntil.GetValueOrDefault(transport) > DateTime.UtcNow) continue;
            foreach (var candidate in Candidates(package, transport))
            {
                // Added before the start, so a server that fails is still listed in the recovery
                // diagnostic.
                attempted.Add(candidate.ServerId);
                if (progress is not null) await progress(Stage(transport), candidate.ServerId);
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(total.Token);
                // A transport missing from AttemptTimeoutSeconds throws KeyNotFoundException here.
                // That is outside the try, so it ends the run.
                attempt.CancelAfter(TimeSpan.FromSeconds(policy.AttemptTimeoutSeconds[transport]));
                // Filled by the candidate as it launches cores, so even a half-started attempt can
                // be stopped.
                var processes = new List<OwnedCommand.CoreProcess>();
                try
                {
                    var adapter = await candidate.Start(processes, attempt.Token);
                    // A candidate's own probe URL wins over the policy's when it is non-empty.
                    await VpnTrafficProbe.VerifyAsync(
                        string.IsNullOrEmpty(candidate.ProbeUrl) ? policy.ProbeUrl : candidate.ProbeUrl,
                        package.Dns, adapter, attempt.Token);
                    // Only a candidate that passes the probe becomes active and gets a monitor.
                    Activate(new Tunnel(transport, [.. processes]), session);
                    return;
                }
                catch (Exception exception)
                {
                    // Whatever the attempt launched is stopped before the failure is classified.
                    await StopAsync(new Tunnel(transport, [.. processes]));
                    // A user cancel ends the whole run instead of moving on to the next candidate.
                    session.ThrowIfCancellationRequested();
                    // Expiry of the total deadline ends the run. Expiry of an attempt deadline
                    // only becomes lastError, and the loop continues.
                    if (total.IsCancellationRequested)
                        throw new TimeoutException("Время подключения VPN истекло");
                    lastError = attempt.IsCancellationRequested
                        ? new TimeoutException(Stage(transport) + " не удалось за отведённое время")
                        : exception;
                }
            }
            // Reached when every candidate of the transport failed or there were none. With a
            // cooldown of 45, for example, later runs skip this transport for 45 seconds.
            _cooldownUntil[transport] = DateTime.UtcNow.AddSeconds(policy.CooldownSeconds[transport]);
        }
        // Reports the last candidate's error. If nothing was tried, for example because all
        // transports were cooling down, a generic error is thrown.
        throw lastError ?? new InvalidOperationException("Нет доступных способов подключения VPN");
    }

    /// <summary>
    /// The switch runs when it is called, so an unknown transport throws before any candidate
    /// starts. Select is lazy, and each Start delegate does its work only when RunPolicyAsync
    /// invokes it.
    /// </summary>
    private IEnumerable<Candidate> Candidates(ClientTransportPackage package, string transport) => transport switch
    {
        "amneziawg" => package.Awg.Select(item => new Candidate(item.ServerId, null,
            (_, token) => StartAmneziaWgAsync(item.Configuration, token))),
        "vless-reality" => (package.Reality?.Servers ?? []).Select(server => new Candidate(server.ServerId, server.ProbeUrl,
            (processes, token) => StartRealityAsync(package, server, processes, token))),
        "cloak-openvpn" => (package.CloakOpenvpn?.Servers ?? []).Select(server => new Candidate(server.ServerId, server.ProbeUrl,
            (processes, token) => StartCloakAsync(package, server, processes, token))),
        _ => throw new InvalidDataException("Неизвестный транспорт: " + transport)
    };

    /// <summary>
    /// Any transport other than the first two gets the Cloak OpenVPN label.
    /// </summary>
    private static string Stage(string transport) => transport switch
    {
        "amneziawg" => "Подключение через AmneziaWG…",
        "vless-reality" => "Подключение через VLESS Reality…",
        _ => "Подключение через Cloak OpenVPN…"
    };

    /// <summary>
    /// Routes from update-routes win over the package's AllowedIps.
    /// </summary>
    private string[] Routes(ClientTransportPackage package) => _routes ?? package.AllowedIps;

    /// <summary>
    /// Each activation starts a monitor bound to that session, so Restart or a disconnect ends it.
    /// </summary>
    private void Activate(Tunnel tunnel, CancellationToken session)
    {
        _active = tunnel;
        _ = MonitorAsync(session);
    }

    /// <summary>
    /// While a transport is up, checks it every few seconds. A dropped one is taken down and the
    /// policy runs again; when that fails, the failure waits as the pending recovery diagnostic.
    /// </summary>
    private async Task MonitorAsync(CancellationToken session)
    {
        try
        {
            while (true)
            {
                // The delay watches the session token, so cancellation leaves through the catch
                // below.
                await Task.Delay(TimeSpan.FromSeconds(5), session);
                // If nothing is active, or the active tunnel is alive, polling continues.
                if (_active is not { } active || IsAlive(active)) continue;
                // The lock wait also watches the session, so a newer connect cancels this wait
                // instead of queuing behind it.
                await _lock.WaitAsync(session);
                try
                {
                    var attempted = new List<string>();
                    try
                    {
                        await TakeDownAsync();
                        // Reruns the full policy without progress. On success, Activate starts a
                        // fresh monitor, and this one returns.
                        await RunPolicyAsync(null, attempted, session);
                    }
                    catch (Exception exception) when (!session.IsCancellationRequested)
                    {
                        // Not recorded when the session was cancelled, so a disconnect during
                        // recovery leaves no diagnostic.
                        _pendingRecovery = new(Guid.NewGuid().ToString("N"), [.. attempted], exception.Message);
                    }
                    // Returns after one recovery either way. A failed recovery leaves nothing
                    // active and no monitor running.
                    return;
                }
                finally
                {
                    _lock.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A disconnect or a new connect ended this session.
        }
    }

    /// <summary>
    /// The service-based tunnel is alive while its service runs; any other transport is alive only
    /// while all its core processes run.
    /// </summary>
    private static bool IsAlive(Tunnel tunnel) => tunnel.Transport == "amneziawg"
        ? ReadPhase() == ServicePhase.Running
        : tunnel.Processes.All(process => !process.HasExited);

    private async Task TakeDownAsync()
    {
        // The exchange clears the field before stopping, so IsConnected is false during the stop
        // and a tunnel is stopped only once.
        if (Interlocked.Exchange(ref _active, null) is { } active)
            await StopAsync(active);
    }

    private async Task StopAsync(Tunnel tunnel)
    {
        foreach (var process in tunnel.Processes)
            await process.StopAsync();
        // No token is passed, so the uninstall runs even while a session is being cancelled.
        if (tunnel.Transport == "amneziawg" && this.IsInstalled())
            await OwnedCommand.RunAsync(AmneziaWgPath, CancellationToken.None, ["/uninstalltunnelservice", TunnelName]);
    }

    /// <summary>
    /// AmneziaWG, like WireGuard, reads a .conf.dpapi whose description is the tunnel name.
    /// </summary>
    private async Task<VpnProbeInterface> StartAmneziaWgAsync(string configuration, CancellationToken token)
    {
        var path = Path.Combine(DataDirectory, TunnelName + ".conf.dpapi");
        // Client routes, when set, replace the configuration's AllowedIPs before encryption.
        var clear = Encoding.UTF8.GetBytes(_routes is null ? configuration : ReplaceAllowedIps(configuration, _routes));
        try
        {
            await AtomicEncryptedFile.WriteAsync(path, DpapiProtection.Protect(clear, TunnelName), token);
        }
        finally
        {
            // The plaintext bytes are zeroed whether or not the write succeeded.
            CryptographicOperations.ZeroMemory(clear);
        }
        // Any existing tunnel service is removed first, so the install reads the new file.
        if (this.IsInstalled())
            await OwnedCommand.RunAsync(AmneziaWgPath, token, ["/uninstalltunnelservice", TunnelName]);
        await OwnedCommand.RunAsync(AmneziaWgPath, token, ["/installtunnelservice", path]);
        // Passes ReadStartMode for the service's current start type, together with the sc.exe call
        // that sets it to demand start.
        await ManualTunnelStartup.EnsureAsync(ReadStartMode, () => OwnedCommand.RunAsync(
            Path.Combine(Environment.SystemDirectory, "sc.exe"), token, ["config", TunnelService, "start=", "demand"]));
        // Polls every half second until the service reports Running and the adapter named after
        // the tunnel exists; only the token ends the wait.
        return await WaitForAsync(() => ReadPhase() == ServicePhase.Running ? VpnProbeInterface.Find(name: TunnelName) : null, token);
    }

    private async Task<VpnProbeInterface> StartRealityAsync(ClientTransportPackage package, RealityServerConfiguration server,
        List<OwnedCommand.CoreProcess> processes, CancellationToken token)
    {
        Directory.CreateDirectory(RuntimeDirectory);
        var path = Path.Combine(RuntimeDirectory, "xray.json");
        // The Xray configuration uses the client's routes or the package's AllowedIps.
        await File.WriteAllTextAsync(path, CreateXrayConfiguration(package, server, Routes(package)), token);
        var xray = OwnedCommand.CoreProcess.Start(Path.Combine(AppContext.BaseDirectory, "cores", "xray.exe"), "run", "-c", path);
        // Added before EnsureAliveAsync, so the process is still stopped by RunPolicyAsync if it
        // dies or the attempt is cancelled.
        processes.Add(xray);
        await xray.EnsureAliveAsync(token);
        // Waits for the tun adapter named in the Xray configuration.
        return await WaitForAsync(() => VpnProbeInterface.Find(name: XrayInterface), token);
    }

    private async Task<VpnProbeInterface> StartCloakAsync(ClientTransportPackage package, CloakServerConfiguration server,
        List<OwnedCommand.CoreProcess> processes, CancellationToken token)
    {
        var cloak = package.CloakOpenvpn;
        Directory.CreateDirectory(RuntimeDirectory);
        var cloakPath = Path.Combine(RuntimeDirectory, "cloak.json");
        // The package-wide UID plus this server's key, name, connection count and browser
        // signature.
        await File.WriteAllTextAsync(cloakPath, JsonSerializer.Serialize(new
        {
            Transport = "direct", ProxyMethod = "openvpn", EncryptionMethod = "plain", UID = cloak.Uid,
            server.PublicKey, server.ServerName, server.NumConn, server.BrowserSig
        }), token);
        // A free loopback port for the Cloak listener. OpenVPN then uses that port as its remote.
        var port = FreeLocalPort().ToString(CultureInfo.InvariantCulture);
        processes.Add(OwnedCommand.CoreProcess.Start(Path.Combine(AppContext.BaseDirectory, "cores", "ck-client.exe"),
            "-c", cloakPath, "-s", server.Address, "-p", server.Port.ToString(CultureInfo.InvariantCulture),
            "-i", "127.0.0.1", "-l", port));
        var authPath = Path.Combine(RuntimeDirectory, "openvpn-auth.txt");
        // Username and password on separate lines, the file that auth-user-pass names.
        await File.WriteAllTextAsync(authPath, cloak.Username + "\n" + cloak.Password + "\n", token);
        // A fresh id that the route-up report must carry for this attempt.
        var session = Guid.NewGuid().ToString("N");
        var configPath = Path.Combine(RuntimeDirectory, "openvpn.ovpn");
        await File.WriteAllTextAsync(configPath, CreateOpenVpnConfiguration(
            cloak, port, authPath, Routes(package), package.Dns, Environment.ProcessPath!, session), token);
        // Deleting the old report first means only a report written after this start can be read.
        File.Delete(OpenVpnInterfaceReport.ReportPath);
        processes.Add(OwnedCommand.CoreProcess.Start(Path.Combine(ProgramFiles, "OpenVPN", "bin", "openvpn.exe"), "--config", configPath));
        // Read or parse errors mean the report is missing or half written, so polling continues.
        var report = await WaitForAsync(() =>
        {
            try { return OpenVpnInterfaceReport.Parse(File.ReadAllText(OpenVpnInterfaceReport.ReportPath), session); }
            catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException) { return null; }
        }, token);
        // The adapter is found by the id and index from the report.
        return await WaitForAsync(() => VpnProbeInterface.Find(id: report.Id, index: report.Index), token);
    }

    /// <summary>
    /// Replaces the AllowedIPs line of an AmneziaWG configuration with the routes.
    /// </summary>
    internal static string ReplaceAllowedIps(string configuration, string[] routes) =>
        Regex.Replace(configuration, @"^AllowedIPs\s*=[^\r\n]*", "AllowedIPs = " + string.Join(", ", routes),
            RegexOptions.Multiline | RegexOptions.IgnoreCase);

    /// <summary>
    /// Anonymous member names serialize as written, so these lower-case names are the output keys.
    /// The tun inbound takes the MTU, DNS and routes. The one VLESS outbound pairs the package-wide
    /// user id and flow with this server's Reality settings.
    /// </summary>
    internal static string CreateXrayConfiguration(ClientTransportPackage package, RealityServerConfiguration server, string[] routes) =>
        JsonSerializer.Serialize(new
        {
            inbounds = new[]
            {
                new
                {
                    protocol = "tun",
                    settings = new
                    {
                        name = XrayInterface,
                        mtu = package.Mtu,
                        gateway = new[] { "172.19.0.1/30" },
                        dns = package.Dns,
                        autoSystemRoutingTable = routes,
                        autoOutboundsInterface = "auto"
                    }
                }
            },
            outbounds = new[]
            {
                new
                {
                    protocol = "vless",
                    settings = new
                    {
                        vnext = new[]
                        {
                            new
                            {
                                address = server.Address,
                                port = server.Port,
                                users = new[] { new { id = package.Reality.Id, encryption = "none", flow = package.Reality.Flow } }
                            }
                        }
                    },
                    streamSettings = new
                    {
                        network = "tcp",
                        security = "reality",
                        realitySettings = new
                        {
                            serverName = server.ServerName,
                            password = server.Password,
                            shortId = server.ShortId,
                            fingerprint = server.Fingerprint,
                            spiderX = server.SpiderX
                        }
                    }
                }
            }
        });

    /// <summary>
    /// OpenVPN through the local Cloak port. Its route-up runs the agent, which reports the adapter
    /// of this session.
    /// </summary>
    internal static string CreateOpenVpnConfiguration(CloakOpenVpnConfiguration cloak, string port, string authPath,
        string[] routes, string[] dns, string agentPath, string session)
    {
        var text = new StringBuilder()
            .AppendLine("client")
            .AppendLine("dev tun")
            .AppendLine("proto tcp-client")
            .AppendLine("remote 127.0.0.1 " + port)
            .AppendLine("<ca>").AppendLine(cloak.CaCertificate.Trim()).AppendLine("</ca>")
            .AppendLine("auth-user-pass " + QuoteOpenVpn(authPath))
            .AppendLine("route-nopull");
        // With route-nopull, only these routes are added.
        foreach (var route in routes)
        {
            // A malformed route throws FormatException, which fails this attempt.
            var network = IPNetwork.Parse(route);
            // Non-IPv4 networks keep their prefix form for route-ipv6.
            if (network.BaseAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                text.AppendLine("route-ipv6 " + network);
                continue;
            }
            var mask = new byte[4];
            // Prefix 0 is special-cased because C# masks the shift count, so shifting by 32 would
            // leave all ones. For example, prefix 24 gives 0xFFFFFF00, which is written big-endian
            // as 255.255.255.0.
            BinaryPrimitives.WriteUInt32BigEndian(mask, network.PrefixLength == 0 ? 0 : uint.MaxValue << (32 - network.PrefixLength));
            text.AppendLine($"route {network.BaseAddress} {new IPAddress(mask)}");
        }
        foreach (var server in dns)
            text.AppendLine("dhcp-option DNS " + server);
        return text
            .AppendLine("script-security 2")
            .AppendLine("route-up " + QuoteOpenVpn(QuoteOpenVpn(agentPath) + " --openvpn-route-up " + session))
            .ToString();
    }

    /// <summary>
    /// OpenVPN reads backslashes and quotes inside a quoted value as escapes.
    /// </summary>
    private static string QuoteOpenVpn(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Binding port 0 on loopback lets the system assign a free port, which is released for the
    /// Cloak client to take.
    /// </summary>
    private static int FreeLocalPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls every 500 ms with no deadline of its own; only the token ends it, by throwing.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<T?> find, CancellationToken token) where T : class
    {
        while (true)
        {
            if (find() is { } found) return found;
            await Task.Delay(500, token);
        }
    }

    /// <summary>
    /// Returns the start type as a number, or null when the service does not exist.
    /// </summary>
    private static int? ReadStartMode()
    {
        try
        {
            using var service = new ServiceController(TunnelService);
            return (int)service.StartType;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Paused and other states map to Unsupported.
    /// </summary>
    private static ServicePhase ReadPhase()
    {
        try
        {
            using var service = new ServiceController(TunnelService);
            return service.Status switch
            {
                ServiceControllerStatus.Stopped => ServicePhase.Stopped,
                ServiceControllerStatus.StartPending => ServicePhase.Starting,
                ServiceControllerStatus.Running => ServicePhase.Running,
                ServiceControllerStatus.StopPending => ServicePhase.Stopping,
                _ => ServicePhase.Unsupported
            };
        }
        catch (InvalidOperationException)
        {
            // A missing service reads as stopped.
            return ServicePhase.Stopped;
        }
    }
}
