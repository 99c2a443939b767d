/*
 * Passes the adapter of an OpenVPN tunnel from a route-up script to a reader that checks it.
 * WriteFromEnvironmentAsync validates the session and OpenVPN's script variables, finds the
 * adapter by IPv4 index and replaces the shared report file. Parse reads that JSON back and
 * accepts it only for the same session.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace QuaroMex.Agent;

internal sealed record OpenVpnInterfaceReport(string Session, string Id, int Index)
{
    internal static string ReportPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "iConnectRU", "runtime", "openvpn-interface.json");

    internal static async Task WriteFromEnvironmentAsync(string session)
    {
        // dev_idx is parsed with NumberStyles.None, so only plain digits pass. For example, "12"
        // gives 12, while "+12" or " 12" is rejected.
        if (!Guid.TryParseExact(session, "N", out _) ||
            Environment.GetEnvironmentVariable("script_type") != "route-up" ||
            !int.TryParse(Environment.GetEnvironmentVariable("dev_idx"), NumberStyles.None, CultureInfo.InvariantCulture, out var index) ||
            index <= 0)
        {
            throw new InvalidDataException("Некорректный отчёт интерфейса");
        }

        // Single throws if no adapter has that IPv4 index, or if more than one does.
        var adapter = NetworkInterface.GetAllNetworkInterfaces()
            .Single(item => item.GetIPProperties().GetIPv4Properties()?.Index == index);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new OpenVpnInterfaceReport(session, adapter.Id, index));
        // The session in the temporary name keeps concurrent writers apart, and CreateNew fails
        // rather than reuse a leftover file.
        var temporary = ReportPath + "." + session + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(payload);
                // Flushing to disk before the move means the report is complete when it replaces
                // the old one.
                stream.Flush(true);
            }
            File.Move(temporary, ReportPath, true);
        }
        finally
        {
            // After a successful move the temporary file is gone and Delete does nothing. After a
            // failure it removes the partial file.
            File.Delete(temporary);
        }
    }

    internal static OpenVpnInterfaceReport Parse(string json, string session)
    {
        if (json.Length > 2048)
        {
            throw new InvalidDataException("Слишком большой отчёт интерфейса");
        }

        // Names bind case-insensitively, so both the written PascalCase and a lower-case report read.
        var report = JsonSerializer.Deserialize<OpenVpnInterfaceReport>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (report is null || !Guid.TryParseExact(session, "N", out _) || report.Session != session ||
            string.IsNullOrWhiteSpace(report.Id) || report.Index <= 0)
        {
            throw new InvalidDataException("Устаревший или неверный отчёт интерфейса");
        }

        return report;
    }
}
