/*
 * Client for a local Windows service that speaks line-delimited JSON over a named pipe. Every
 * agent command goes through SendAsync, which starts the service if needed, opens a fresh pipe
 * connection, writes one request line, and reads lines until it gets a response not marked as
 * progress. SendSuccessfulAsync turns an unsuccessful final response into an exception.
 * ConnectAsync forwards progress stages to the caller and collects the diagnostic targets reported
 * along the way into a shared set.
 */
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text.Json;

namespace QuaroMex.Windows.Services;

internal sealed record RecoveryDiagnostic(string Id, string[] Targets, string Reason);

internal sealed class AgentClient
{
    private const string PipeName = "iConnectRU.Agent.v1";
    private const string ServiceName = "iConnectRUAgent";
    /// <summary>
    /// Filled only from progress lines during ConnectAsync and cleared when it starts, so it holds
    /// the distinct targets of the latest connect attempt.
    /// </summary>
    internal HashSet<string> AttemptedDiagnosticTargets { get; } = [];

    /// <summary>
    /// Scans the service list instead of reading Status, which throws when the service does not
    /// exist.
    /// </summary>
    public bool IsInstalled => ServiceController.GetServices()
        .Any(service => service.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both queries read only Connected and ignore Success, so a failed status response reads as
    /// not connected.
    /// </summary>
    public async Task<bool> IsConnectedAsync() => (await SendAsync("status")).Connected;
    public async Task<bool> HasTunnelAsync() => (await SendAsync("has-tunnel")).Connected;
    public Task InstallAsync(string configuration) => SendSuccessfulAsync("install", configuration);
    public Task UpdateRoutesAsync(string allowedIPs) => SendSuccessfulAsync("update-routes", allowedIPs);

    public async Task ConnectAsync(Action<string>? onStage = null)
    {
        AttemptedDiagnosticTargets.Clear();
        var response = await SendAsync("connect", onProgress: item =>
        {
            if (!string.IsNullOrWhiteSpace(item.DiagnosticTarget))
            {
                AttemptedDiagnosticTargets.Add(item.DiagnosticTarget);
            }
            if (!string.IsNullOrWhiteSpace(item.Stage))
            {
                onStage?.Invoke(item.Stage);
            }
        });
        // Cancellation is recognised only by an exact match on the error text, and it becomes
        // OperationCanceledException; any other failure raises InvalidOperationException, with a
        // default message when Error is null.
        if (!response.Success && response.Error == "Подключение отменено")
        {
            throw new OperationCanceledException(response.Error);
        }
        if (!response.Success)
        {
            throw new InvalidOperationException(response.Error ?? "Не удалось подключить VPN");
        }
    }
    public Task ConfigureAsync(string configuration) => SendSuccessfulAsync("configure", configuration);
    public Task DisconnectAsync() => SendSuccessfulAsync("disconnect");

    /// <summary>
    /// A rejected heartbeat throws IOException; on success it returns the agent's recovery failure,
    /// or null when none is reported, whose Id can then be acknowledged.
    /// </summary>
    public async Task<RecoveryDiagnostic?> HeartbeatAsync()
    {
        var response = await SendAsync("heartbeat");
        if (!response.Success) throw new IOException("iConnectRU Agent отклонил heartbeat");
        return response.RecoveryFailure;
    }

    public Task AcknowledgeRecoveryDiagnosticAsync(string id) => SendSuccessfulAsync("ack-recovery-diagnostic", id);

    private async Task SendSuccessfulAsync(string command, string? configuration = null)
    {
        var response = await SendAsync(command, configuration);
        if (!response.Success) throw new InvalidOperationException(response.Error ?? "iConnectRU Agent отклонил запрос");
    }

    private static async Task<AgentResponse> SendAsync(string command, string? configuration = null, Action<AgentResponse>? onProgress = null)
    {
        EnsureServiceRunning();
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // One three-minute budget covers the pipe connect and every read, so a connect with many
        // progress lines must still finish within it.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        await pipe.ConnectAsync(cancellation.Token);

        var request = JsonSerializer.Serialize(new AgentRequest(command, configuration));
        // AutoFlush pushes the request line to the agent before the read starts, and leaveOpen
        // lets the pipe be disposed only by its own using.
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await writer.WriteLineAsync(request);
        string message;
        while (true)
        {
            message = await reader.ReadLineAsync(cancellation.Token)
                ?? throw new IOException("iConnectRU Agent закрыл соединение без ответа");
            var response = JsonSerializer.Deserialize<AgentResponse>(message)
                ?? throw new InvalidDataException("iConnectRU Agent вернул некорректный ответ");
            // Progress lines go to the callback and the loop keeps reading, while the first
            // non-progress line is the result.
            if (!response.Progress)
            {
                return response;
            }
            onProgress?.Invoke(response);
        }
    }

    public static void StopService()
    {
        using var service = new ServiceController(ServiceName);
        // WaitForStatus throws a timeout exception if the service is not stopped within 20
        // seconds.
        if (service.Status == ServiceControllerStatus.Stopped) return;
        service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
    }

    private static void EnsureServiceRunning()
    {
        using var service = new ServiceController(ServiceName);
        if (service.Status == ServiceControllerStatus.Running) return;
        // A start already under way is only waited for, since calling Start on it would fail.
        if (service.Status == ServiceControllerStatus.StartPending)
        {
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            return;
        }
        service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
    }

    private sealed record AgentRequest(string Command, string? Configuration);
    /// <summary>
    /// Progress defaults to false, so a response that omits it ends the read loop.
    /// </summary>
    private sealed record AgentResponse(bool Success, bool Connected, string? Error,
        bool Progress = false, string? Stage = null, string? DiagnosticTarget = null,
        RecoveryDiagnostic? RecoveryFailure = null);
}
