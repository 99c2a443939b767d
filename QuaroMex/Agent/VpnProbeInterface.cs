/*
 * Locates one IPv4 network interface that is up and builds sockets pinned to it. Find chooses the
 * interface by optional name, id or IPv4 index and records its id, index and first usable unicast
 * address. CreateSocket calls RequireCurrent before building each socket, so a socket is never
 * created after the interface has gone down, changed index or lost that address. Instead, it
 * throws IOException.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace QuaroMex.Agent;

internal sealed record VpnProbeInterface(string Id, int Index, IPAddress Address)
{
    internal const SocketOptionName OutboundInterface = (SocketOptionName)31;

    internal static VpnProbeInterface? Find(
        string? name = null,
        string? id = null,
        int? index = null)
    {
        // SingleOrDefault throws if more than one interface matches the given filters, for example
        // when no filter is passed on a machine with several interfaces.
        var network = NetworkInterface.GetAllNetworkInterfaces()
            .SingleOrDefault(item =>
                (name == null || item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) &&
                (id == null || item.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) &&
                (!index.HasValue || item.GetIPProperties().GetIPv4Properties()?.Index == index));
        // A missing interface yields a null status, which is not Up, so this also covers no match.
        if (network?.OperationalStatus != OperationalStatus.Up)
            return null;

        var properties = network.GetIPProperties();
        var v4 = properties.GetIPv4Properties();
        var address = properties.UnicastAddresses
            .Select(item => item.Address)
            .FirstOrDefault(item =>
                item.AddressFamily == AddressFamily.InterNetwork &&
                !IPAddress.IsLoopback(item) &&
                !item.Equals(IPAddress.Any) &&
                !item.GetAddressBytes().AsSpan(0, 2).SequenceEqual(new byte[] { 169, 254 }));
        return v4 != null && address != null
            ? new VpnProbeInterface(network.Id, v4.Index, address)
            : null;
    }

    internal void RequireCurrent()
    {
        var network = NetworkInterface.GetAllNetworkInterfaces()
            .SingleOrDefault(item => item.Id == Id);
        if (network?.OperationalStatus != OperationalStatus.Up ||
            network.GetIPProperties().GetIPv4Properties()?.Index != Index ||
            !network.GetIPProperties().UnicastAddresses.Any(item =>
                item.Address.Equals(Address)))
        {
            throw new IOException("Интерфейс проверяемого VPN исчез или изменился");
        }
    }

    internal Socket CreateSocket(SocketType type, ProtocolType protocol)
    {
        RequireCurrent();
        var socket = new Socket(AddressFamily.InterNetwork, type, protocol);
        try
        {
            // The index is passed in network byte order; the option value is the constant defined
            // above.
            socket.SetSocketOption(
                SocketOptionLevel.IP,
                OutboundInterface,
                IPAddress.HostToNetworkOrder(Index));
            // Binding to the recorded address with port 0 lets the OS pick an ephemeral port while
            // fixing the source address.
            socket.Bind(new IPEndPoint(Address, 0));
            return socket;
        }
        catch
        {
            // A socket that fails setup is disposed here, so the caller only ever receives a fully
            // configured one.
            socket.Dispose();
            throw;
        }
    }
}
