using System.IO;

namespace QuaroMex.Windows.Services;

internal static class AppPaths
{
    internal static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "iConnectRU");
}

/// <summary>
/// The client's log, client.log in the data folder, and the rules for the diagnostics address and
/// token that the log is sent with.
/// </summary>
internal static class DiagnosticLog
{
    private static readonly object Gate = new();

    internal static string PathName => Path.Combine(AppPaths.DataDirectory, "client.log");

    /// <summary>
    /// Appends one timestamped line; logging never throws.
    /// </summary>
    internal static void Write(string message, Exception? exception = null)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.AppendAllText(PathName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}"
                    + (exception is null ? "" : ": " + exception) + Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// No address gives the built-in one; any other must be absolute HTTPS without user info.
    /// </summary>
    internal static Uri ValidateUrl(string? value)
    {
        if (string.IsNullOrEmpty(value)) return new Uri("https://enroll.vpn-service.example/v1/diagnostics");
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0)
            throw new InvalidDataException("Сервер вернул некорректный адрес диагностики");
        return uri;
    }

    /// <summary>
    /// A token goes into a bearer header, so it must be visible ASCII without white space.
    /// </summary>
    internal static string? ValidateToken(string? value)
    {
        if (value is not null && value.Any(character => character is < '!' or > '~'))
            throw new InvalidDataException("Сервер вернул некорректный ключ диагностики");
        return value;
    }
}
