/*
 * Carries out the window's actions through the agent service. Connect loads the stored transport
 * package, or enrolls and saves one, then hands it and the current routes to the agent before
 * connecting. Disconnect cancels a connect in progress through the shared _connectCancellation.
 * Heartbeat failures are queued in pending-diagnostics.json, and RetryPendingDiagnosticsAsync
 * later posts and drains that queue. Log upload and retries both choose addresses through
 * Addresses and post through PostAsync on one static HttpClient.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaroMex.Windows.Services;

/// <summary>
/// What the window asks for: enrollment, the agent's connect and disconnect, the heartbeat's
/// recovery diagnostics and the log upload.
/// </summary>
internal sealed class IConnectController(
    AgentClient agent,
    RouteService routes,
    ProvisioningClient provisioning,
    RecoveryDiagnosticDelivery delivery)
{
    /// <summary>
    /// Shared by every post; the 30 second timeout applies to each send.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Non-null only while ConnectAsync runs, so DisconnectAsync has something to cancel.
    /// </summary>
    private CancellationTokenSource? _connectCancellation;

    private static string PendingDiagnosticsPath => Path.Combine(AppPaths.DataDirectory, "pending-diagnostics.json");

    /// <summary>
    /// No token: the owner approves the code that the enrollment shows.
    /// </summary>
    internal static IConnectController CreateDefault() =>
        new(new AgentClient(), new RouteService(), new ProvisioningClient(string.Empty), new RecoveryDiagnosticDelivery());

    public bool IsReady => agent.IsInstalled;

    public string ReadinessMessage => IsReady
        ? "VPN отключён"
        : "Служба iConnectRU Agent не найдена. Переустановите приложение";

    /// <summary>
    /// Short-circuits, so the agent is not queried when it is not installed.
    /// </summary>
    public async Task<bool> IsConnectedAsync() => IsReady && await agent.IsConnectedAsync();

    public async Task ConnectAsync(Action<string> onPending, Action<string> onStage)
    {
        var cancellation = new CancellationTokenSource();
        _connectCancellation = cancellation;
        try
        {
            onStage("Подготовка подключения…");
            var package = await TransportPackageStore.LoadAsync();
            // Enrollment happens only when no package is stored. The package is saved before the
            // agent is configured, so a later failure does not cause a second enrollment.
            if (package is null)
            {
                var identity = await DeviceIdentity.LoadOrCreateAsync();
                var configuration = await provisioning.EnrollAsync(identity, onPending, cancellation.Token);
                package = TransportPackageFactory.Create(configuration, identity.PrivateKey);
                await TransportPackageStore.SaveAsync(package);
            }
            // The agent calls take no token, so cancellation is checked between the steps.
            cancellation.Token.ThrowIfCancellationRequested();
            await agent.ConfigureAsync(JsonSerializer.Serialize(package));
            try
            {
                // Errors are swallowed only when no cancellation was requested. After a cancel
                // they reach the handler below.
                await agent.UpdateRoutesAsync(string.Join(", ", await routes.GetAllowedIPsAsync(cancellation.Token)));
            }
            catch (Exception exception) when (!cancellation.IsCancellationRequested)
            {
                // The package's own routes stay.
                DiagnosticLog.Write("route update failed", exception);
            }
            cancellation.Token.ThrowIfCancellationRequested();
            await agent.ConnectAsync(onStage);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only a cancellation from this connect is given the user-facing message. Other
            // OperationCanceledExceptions, such as an HttpClient timeout, pass through unchanged.
            throw new OperationCanceledException("Подключение отменено");
        }
        finally
        {
            _connectCancellation = null;
        }
    }

    public async Task DisconnectAsync()
    {
        // Cancels a pending connect first, so it stops at its next check instead of connecting
        // after the disconnect.
        _connectCancellation?.Cancel();
        await agent.DisconnectAsync();
    }

    public async Task HeartbeatAsync()
    {
        var failure = await agent.HeartbeatAsync();
        if (failure is null) return;
        // As the tests show, RunAsync persists each id once, retries a persist that threw on the
        // next call, acknowledges after each successful call and returns false while another call
        // is running.
        await delivery.RunAsync(failure.Id,
            async () =>
            {
                var pending = await LoadPendingAsync();
                // Skips a diagnostic whose id is already queued, so it is not stored twice.
                if (pending.All(item => item.Id != failure.Id))
                    await SavePendingAsync([.. pending, failure]);
            },
            () => agent.AcknowledgeRecoveryDiagnosticAsync(failure.Id));
    }

    /// <summary>
    /// Sends each pending diagnostic to the addresses of the servers it tried and drops those
    /// sent; the others wait for the next start.
    /// </summary>
    public async Task RetryPendingDiagnosticsAsync()
    {
        var pending = await LoadPendingAsync();
        if (pending.Count == 0) return;
        var package = await TransportPackageStore.LoadAsync();
        // With no stored package, the built-in diagnostics address is used.
        var main = DiagnosticLog.ValidateUrl(package?.DiagnosticsUrl);
        var left = new List<RecoveryDiagnostic>();
        foreach (var diagnostic in pending)
        {
            try
            {
                // A failure at any address keeps the whole diagnostic, so addresses that already
                // accepted it receive it again on the next retry.
                foreach (var address in Addresses(package, main, diagnostic.Targets))
                    (await PostAsync(address, package?.DiagnosticsToken, JsonContent.Create(diagnostic))).Dispose();
            }
            catch (Exception exception)
            {
                DiagnosticLog.Write("recovery diagnostic not sent", exception);
                left.Add(diagnostic);
            }
        }
        // Rewrites the queue with only the unsent items; an empty list is written when all were
        // sent.
        await SavePendingAsync(left);
    }

    /// <summary>
    /// Posts client.log to the main diagnostics address and to those of the servers the latest
    /// connect tried; the main reply's request id is the code the user passes on.
    /// </summary>
    public async Task<string> UploadDiagnosticsAsync()
    {
        var package = await TransportPackageStore.LoadAsync();
        // The log stays open for appending meanwhile, so it is read with write sharing allowed.
        byte[] log;
        await using (var file = new FileStream(DiagnosticLog.PathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // The length is taken once, so lines appended during the read are not included.
            // FileMode.Open throws if the log does not exist.
            log = new byte[file.Length];
            await file.ReadExactlyAsync(log);
        }
        var main = DiagnosticLog.ValidateUrl(package?.DiagnosticsUrl);
        string requestId;
        using (var response = await PostAsync(main, package?.DiagnosticsToken, new ByteArrayContent(log)))
        {
            requestId = (await response.Content.ReadFromJsonAsync<UploadResponse>())?.RequestId
                ?? throw new InvalidDataException("Сервер диагностики не вернул код");
        }
        // The main address is skipped here because it was posted above. An error from any other
        // address propagates, so no id is returned even though the main upload succeeded.
        foreach (var address in Addresses(package, main, agent.AttemptedDiagnosticTargets).Where(address => address != main))
            (await PostAsync(address, package?.DiagnosticsToken, new ByteArrayContent(log))).Dispose();
        return requestId;
    }

    private static IEnumerable<Uri> Addresses(ClientTransportPackage? package, Uri main, IEnumerable<string> targets)
    {
        // Maps each target to its own server's address, or to main when it has none, and removes
        // duplicates. For example, targets a, b and c with only a mapped to X give [X, main]. No
        // targets give [main].
        var addresses = targets
            .Select(target => package?.DiagnosticsByServer?.GetValueOrDefault(target) is { } url ? new Uri(url) : main)
            .Distinct()
            .ToArray();
        return addresses.Length == 0 ? [main] : addresses;
    }

    private static async Task<HttpResponseMessage> PostAsync(Uri address, string? token, HttpContent content)
    {
        // Disposing the request also disposes its content, so callers build new content for every
        // post.
        using var request = new HttpRequestMessage(HttpMethod.Post, address) { Content = content };
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The response is returned only for a success status, and the caller must dispose it.
        var response = await Http.SendAsync(request);
        try
        {
            response.EnsureSuccessStatusCode();
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A missing file or a JSON null gives an empty list.
    /// </summary>
    private static async Task<List<RecoveryDiagnostic>> LoadPendingAsync() => File.Exists(PendingDiagnosticsPath)
        ? JsonSerializer.Deserialize<List<RecoveryDiagnostic>>(await File.ReadAllBytesAsync(PendingDiagnosticsPath)) ?? []
        : [];

    private static async Task SavePendingAsync(List<RecoveryDiagnostic> pending)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        await File.WriteAllBytesAsync(PendingDiagnosticsPath, JsonSerializer.SerializeToUtf8Bytes(pending));
    }

    /// <summary>
    /// Reads the "requestId" property of the main upload's JSON reply.
    /// </summary>
    private sealed record UploadResponse([property: JsonPropertyName("requestId")] string? RequestId);
}
