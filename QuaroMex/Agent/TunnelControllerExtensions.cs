/*
 * Adds an extension that reports whether one fixed-name service is registered; the controller
 * instance itself is never used.
 */
using System.Linq;
using System.ServiceProcess;

namespace QuaroMex.Agent;

internal static class TunnelControllerExtensions
{
    public static bool IsInstalled(this TunnelController _)
        => ServiceController.GetServices().Any(service =>
            service.ServiceName.Equals("AmneziaWGTunnel$iConnectRU", StringComparison.OrdinalIgnoreCase));
}
