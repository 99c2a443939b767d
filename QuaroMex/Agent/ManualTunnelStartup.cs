using System.ServiceProcess;

namespace QuaroMex.Agent;

internal static class ManualTunnelStartup
{
    internal static async Task EnsureAsync(Func<int?> readStartMode, Func<Task> setManual)
    {
        var current = readStartMode();
        // Valid start modes run from Boot to Disabled; anything else, or an unreadable mode, stops
        // before any change.
        if (current is null or < (int)ServiceStartMode.Boot or > (int)ServiceStartMode.Disabled)
        {
            throw new InvalidOperationException("Не удалось проверить запуск службы VPN");
        }

        if (current == (int)ServiceStartMode.Manual)
        {
            return;
        }

        await setManual();
        // Re-read after the change so a silent failure to set Manual is reported.
        if (readStartMode() != (int)ServiceStartMode.Manual)
        {
            throw new InvalidOperationException("Не удалось отключить автозапуск службы VPN");
        }
    }
}
