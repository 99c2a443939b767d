using System.Net;

namespace QuaroMex.Agent;

internal static partial class VpnTrafficProbe
{
    /// <summary>
    /// Resolves the probe host through the adapter against each DNS server in turn, then requires
    /// a success status from one GET sent through the same adapter.
    /// </summary>
    private static async Task VerifyCoreAsync(
        string url,
        string[] dns,
        VpnProbeInterface adapter,
        CancellationToken token)
    {
        var uri = ValidateUrl(url);
        IPAddress[]? addresses = null;
        Exception? failure = null;
        foreach (var server in dns)
        {
            try
            {
                addresses = await ResolveAsync(uri.IdnHost, new IPEndPoint(IPAddress.Parse(server), 53), adapter, token);
                break;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                failure = exception;
            }
        }
        if (addresses is null)
            throw new IOException("DNS через VPN недоступен", failure);
        using var client = new HttpClient(CreateHandler(uri, addresses, adapter));
        using var response = await client.GetAsync(uri, token);
        if (!response.IsSuccessStatusCode)
            throw new IOException($"Проверка VPN вернула код {(int)response.StatusCode}");
    }
}
