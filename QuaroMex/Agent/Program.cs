using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;

namespace QuaroMex.Agent;

internal static class Program
{
    /// <summary>
    /// OpenVPN's route-up runs the agent with --openvpn-route-up and its session; without
    /// arguments, as the installer registers it, the agent runs as the iConnectRUAgent service.
    /// </summary>
    private static async Task Main(string[] args)
    {
        if (args is ["--openvpn-route-up", var session])
        {
            await OpenVpnInterfaceReport.WriteFromEnvironmentAsync(session);
            return;
        }
        ServiceBase.Run(new AgentService());
    }
}

/// <summary>
/// Property names form the wire format that AgentClient writes.
/// </summary>
internal sealed record AgentRequest(string Command, string? Configuration);

/// <summary>
/// The service: one pipe connection per request, any number of progress lines, then one final
/// line. Connections are served concurrently, so a disconnect or heartbeat gets through while a
/// connect runs.
/// </summary>
internal sealed class AgentService : ServiceBase
{
    private const string PipeName = "iConnectRU.Agent.v1";
    private readonly TunnelController _controller = new();
    private readonly CancellationTokenSource _stopping = new();

    public AgentService() => ServiceName = "iConnectRUAgent";

    protected override void OnStart(string[] args) => _ = ListenAsync(_stopping.Token);

    protected override void OnStop()
    {
        _stopping.Cancel();
        _controller.DisconnectAsync().GetAwaiter().GetResult();
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (true)
        {
            var pipe = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 0, CreateSecurity());
            try
            {
                await pipe.WaitForConnectionAsync(token);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }
            _ = ServeAsync(pipe);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        try
        {
            await using var connection = pipe;
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            AgentResponse response;
            try
            {
                var request = JsonSerializer.Deserialize<AgentRequest>(await reader.ReadLineAsync() ?? "")
                    ?? throw new InvalidDataException("Пустой запрос");
                response = await _controller.HandleAsync(request.Command, request.Configuration,
                    (stage, target) => writer.WriteLineAsync(JsonSerializer.Serialize(
                        new AgentResponse(true, _controller.IsConnected, null, true, stage, target))));
            }
            catch (Exception exception)
            {
                response = new(false, _controller.IsConnected, exception.Message);
            }
            await writer.WriteLineAsync(JsonSerializer.Serialize(response));
        }
        catch (IOException)
        {
            // The client closed the connection before the reply.
        }
    }

    /// <summary>
    /// SYSTEM, Administrators and the user whose SID the installer wrote may connect.
    /// </summary>
    private static PipeSecurity CreateSecurity()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        using var settings = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\iConnectRU");
        if (settings?.GetValue("AllowedUserSid") is string sid)
        {
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
        }
        return security;
    }
}
