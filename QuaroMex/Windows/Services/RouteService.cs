/*
 * Fetches the route list as JSON and returns its AllowedIPs array unchanged once it passes the
 * null, count and size checks; every failure surfaces as an exception.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace QuaroMex.Windows.Services;

/// <summary>
/// Загружает актуальный список маршрутов с сервера.
/// </summary>
internal sealed class RouteService
{
    /// <summary>
    /// One static client is shared by all calls, and each request fails with an exception after 15
    /// seconds.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://routes.example"),
        Timeout = TimeSpan.FromSeconds(15),
    };

    public async Task<string[]> GetAllowedIPsAsync(CancellationToken cancellationToken = default)
    {
        var response = await Http.GetFromJsonAsync<RoutesResponse>(
            "/v1/routes", cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Сервер вернул пустой список маршрутов");
        if (response.AllowedIPs is null
            || response.AllowedIPs.Length is < 2 or > 1000)
            throw new InvalidDataException("Сервер вернул некорректный список маршрутов");
        // Size is measured on the ", "-joined text, so 1000 entries of 20 characters give 20000 +
        // 999 × 2 = 21998 characters and are rejected.
        if (string.Join(", ", response.AllowedIPs).Length > 20 * 1024)
            throw new InvalidDataException("Список маршрутов слишком велик");
        return response.AllowedIPs;
    }

    private sealed record RoutesResponse(int Version, string[] AllowedIPs, string UpdatedAt);
}
