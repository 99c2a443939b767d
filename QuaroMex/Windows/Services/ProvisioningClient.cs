/*
 * Registers this device with an enrollment server and polls until it is approved. A 202 answer
 * means approval is pending, so the request id is reported and the post is retried after five
 * seconds. A success ends with the parsed configuration. Network failures, client timeouts and 5xx
 * answers become ProvisioningUnavailableException, and other error statuses become
 * InvalidOperationException.
 */
using System.IO;

using System.Net.Http;

using System.Net.Http.Headers;

using System.Net.Http.Json;

using System.Text.Json.Serialization;

using System.Threading;

using System.Threading.Tasks;



namespace QuaroMex.Windows.Services;



internal sealed class ProvisioningClient(string token)

{

    /// <summary>
    /// One client is shared by all instances. Its 20-second Timeout applies per request and, when
    /// hit, surfaces as the TaskCanceledException caught below.
    /// </summary>
    private static readonly HttpClient Http = new()

    {

        BaseAddress = new Uri("https://enroll.vpn-service.example"),

        Timeout = TimeSpan.FromSeconds(20)

    };

    private readonly string _token = token;



    public async Task<EnrollmentConfiguration> EnrollAsync(

        DeviceIdentity identity,

        Action<string> onPending,

        CancellationToken cancellationToken = default)

    {
        // 180 polls with a 5-second pause after each pending answer allow at least 180 × 5 s = 900
        // s of waiting before the final TimeoutException.
        for (var attempt = 0; attempt < 180; attempt++)
        {
            // A new message is built on each pass because an HttpRequestMessage cannot be sent
            // twice.
            using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/enroll");
            // A null, empty or whitespace token sends no Authorization header.
            if (!string.IsNullOrWhiteSpace(_token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            }

            request.Content = JsonContent.Create(new EnrollmentRequest(
                identity.InstallationId,
                identity.PublicKey,
                "0.1.0-windows-mvp",
                Environment.MachineName,
                false,
                "windows"));
            HttpResponseMessage response;
            try
            {
                response = await Http.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException exception)
            {
                throw new ProvisioningUnavailableException("Сервер регистрации недоступен", exception);
            }
            catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter separates the client timeout from caller cancellation, which
                // propagates unchanged.
                throw new ProvisioningUnavailableException("Сервер регистрации не ответил вовремя", exception);
            }

            using (response)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                {
                    var pending = await response.Content.ReadFromJsonAsync<PendingResponse>(cancellationToken);
                    if (!string.IsNullOrWhiteSpace(pending?.RequestId))
                    {
                        onPending(pending.RequestId);
                    }
                    // The delay observes the token, so cancelling while pending throws. onPending
                    // may fire on every poll with the same id.
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                    continue;
                }

                if ((int)response.StatusCode >= 500)
                {
                    throw new ProvisioningUnavailableException("Сервер регистрации временно недоступен", null);
                }

                // Non-success codes below 500 use the server's message when the body carries one.
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(cancellationToken);
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(error?.Message) ? "Сервер регистрации недоступен" : error.Message);
                }
                // Any other 2xx status, such as 200 or 201, counts as final, and a JSON null body
                // is rejected.
                return await response.Content.ReadFromJsonAsync<EnrollmentConfiguration>(cancellationToken)
                    ?? throw new InvalidDataException("Сервер вернул пустую конфигурацию");
            }
        }

        throw new TimeoutException("Подтверждение пока не получено. Повторите позже");
    }



    private sealed record PendingResponse([property: JsonPropertyName("requestId")] string RequestId);

    private sealed record ErrorResponse([property: JsonPropertyName("message")] string? Message);

    private sealed record EnrollmentRequest(
        [property: JsonPropertyName("installation_id")] string InstallationId,
        [property: JsonPropertyName("public_key")] string PublicKey,
        [property: JsonPropertyName("client_version")] string ClientVersion,
        [property: JsonPropertyName("device_name")] string DeviceName,
        [property: JsonPropertyName("is_router")] bool IsRouter,
        [property: JsonPropertyName("platform")] string Platform);
}

/// <summary>
/// The enrollment server could not be reached or answered with a server error.
/// </summary>
internal sealed class ProvisioningUnavailableException(string message, Exception? inner) : Exception(message, inner);
