/*
 * Tests a VPN without the system resolver: names are resolved by hand-built DNS A queries over UDP
 * through the adapter, and HTTPS connections dial only those resolved addresses through the same
 * adapter. ValidateUrl limits targets to HTTPS URLs with a DNS host name. VerifyAsync runs the
 * check under a ten-second deadline. The adapter is rechecked after each connect and each DNS
 * reply.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace QuaroMex.Agent;

internal static partial class VpnTrafficProbe
{
    internal static Uri ValidateUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(uri.Host) ||
            uri.UserInfo.Length != 0 ||
            uri.Fragment.Length != 0 ||
            uri.Port is < 1 or > 65535 ||
            IPAddress.TryParse(uri.Host, out _))
        {
            throw new InvalidDataException("Для проверки VPN нужен HTTPS URL с DNS-именем");
        }
        return uri;
    }

    internal static async Task VerifyAsync(
        string url,
        string[] dns,
        VpnProbeInterface adapter,
        CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source fires on either the caller's token or the ten-second deadline.
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await VerifyCoreAsync(url, dns, adapter, deadline.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("Проверка VPN превысила время выполнения");
        }
    }

    internal static SocketsHttpHandler CreateHandler(
        Uri uri,
        IPAddress[] addresses,
        VpnProbeInterface adapter)
    {
        return new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            ConnectCallback = async (context, cancellation) =>
            {
                // Any connection to a host or port other than the probe URL is refused, since the
                // addresses only belong to that host.
                if (!context.DnsEndPoint.Host.Equals(uri.IdnHost, StringComparison.OrdinalIgnoreCase) ||
                    context.DnsEndPoint.Port != uri.Port)
                {
                    throw new IOException("Неожиданный адрес проверки VPN");
                }
                // Addresses are tried in order; a SocketException moves on to the next one, while
                // any other failure aborts.
                foreach (var address in addresses)
                {
                    var socket = adapter.CreateSocket(SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        await socket.ConnectAsync(
                            new IPEndPoint(address, uri.Port),
                            cancellation);
                        // Rechecking after the connect rejects a connection made just as the
                        // adapter changed.
                        adapter.RequireCurrent();
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (SocketException)
                    {
                        socket.Dispose();
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                }
                // Reached when the list is empty or every address failed.
                throw new IOException("HTTPS через VPN недоступен");
            },
        };
    }

    internal static async Task<IPAddress[]> ResolveAsync(
        string host,
        IPEndPoint resolver,
        VpnProbeInterface adapter,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The upper bound is exclusive, so the id spans 0 to 65535.
        var query = CreateQuery(host, (ushort)RandomNumberGenerator.GetInt32(ushort.MaxValue + 1));
        using var socket = adapter.CreateSocket(SocketType.Dgram, ProtocolType.Udp);
        // Connecting the UDP socket fixes its peer, so only datagrams from the resolver are
        // received.
        await socket.ConnectAsync(resolver, token);
        await socket.SendAsync(query, SocketFlags.None, token);
        var buffer = new byte[4096];
        var count = await socket.ReceiveAsync(buffer, SocketFlags.None, token);
        adapter.RequireCurrent();
        return ParseResponse(query, buffer.AsSpan(0, count));
    }

    /// <summary>
    /// Builds a one-question A/IN query: a 12-byte header, then length-prefixed labels, then a zero
    /// terminator and type 1, class 1. For example, "a.b" encodes as 1 'a' 1 'b' 0 0 1 0 1.
    /// </summary>
    internal static byte[] CreateQuery(string host, ushort id)
    {
        var bytes = new List<byte>(256);
        bytes.AddRange(new byte[12]);
        // A trailing dot is dropped; an empty label, as in "a..b", fails the length check.
        foreach (var label in host.TrimEnd('.').Split('.'))
        {
            if (label.Length is < 1 or > 63 || label.Any(character =>
                    character > 127 || (!char.IsAsciiLetterOrDigit(character) && character != '-')))
            {
                throw new InvalidDataException("Некорректное DNS-имя проверки");
            }
            bytes.Add((byte)label.Length);
            bytes.AddRange(Encoding.ASCII.GetBytes(label));
        }
        bytes.AddRange(new byte[] { 0, 0, 1, 0, 1 });
        // 271 is 12 header bytes plus 255 name bytes plus 4 type and class bytes.
        if (bytes.Count > 271)
            throw new InvalidDataException("Слишком длинное DNS-имя проверки");
        var query = bytes.ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(query, id);
        // Sets recursion desired; byte 5 sets the question count to 1.
        query[2] = 0x01;
        query[5] = 0x01;
        return query;
    }

    internal static IPAddress[] ParseResponse(
        ReadOnlySpan<byte> query,
        ReadOnlySpan<byte> response)
    {
        // Requires a matching id, QR set with opcode 0 and no truncation, RCODE 0, one question,
        // and a byte-exact echo of the question. The minimum of 17 is 12 header bytes, a 1-byte
        // root name and 4 bytes.
        if (query.Length < 17 ||
            response.Length < query.Length ||
            !response[0..2].SequenceEqual(query[0..2]) ||
            (response[2] & 0xfa) != 0x80 ||
            (response[3] & 0x0f) != 0 ||
            BinaryPrimitives.ReadUInt16BigEndian(response[4..]) != 1 ||
            !response[12..query.Length].SequenceEqual(query[12..]))
        {
            throw new IOException("Некорректный DNS-ответ VPN");
        }
        // The answer count must be between 1 and 128.
        var count = BinaryPrimitives.ReadUInt16BigEndian(response[6..]);
        if (count is 0 or > 128)
            throw new IOException("DNS-ответ не содержит допустимых адресов");
        var offset = query.Length;
        var addresses = new List<IPAddress>();
        for (var index = 0; index < count; index++)
        {
            // Each record is a name followed by 10 bytes: type, class, TTL and data length.
            SkipName(response, ref offset);
            if (response.Length - offset < 10)
                throw new IOException("Обрезанный DNS-ответ");
            var type = BinaryPrimitives.ReadUInt16BigEndian(response[offset..]);
            var recordClass = BinaryPrimitives.ReadUInt16BigEndian(response[(offset + 2)..]);
            var length = BinaryPrimitives.ReadUInt16BigEndian(response[(offset + 8)..]);
            offset += 10;
            if (response.Length - offset < length)
                throw new IOException("Обрезанный DNS-ответ");
            // Only A/IN records with 4 data bytes are kept; other records, such as CNAMEs, are
            // skipped by their length.
            if (type == 1 && recordClass == 1 && length == 4)
                addresses.Add(new IPAddress(response.Slice(offset, 4)));
            offset += length;
        }
        if (addresses.Count == 0)
            throw new IOException("DNS-ответ не содержит IPv4 адресов");
        return addresses.Distinct().ToArray();
    }

    /// <summary>
    /// Advances offset past one encoded name. A zero byte ends it. A compression pointer, whose top
    /// two bits are set, occupies two bytes; its target must lie inside data but is not followed.
    /// Labels over 63 bytes, overruns or more than 255 steps throw IOException.
    /// </summary>
    private static void SkipName(ReadOnlySpan<byte> data, ref int offset)
    {
        for (var steps = 0; offset < data.Length && steps++ < 255;)
        {
            var length = data[offset++];
            if (length == 0) return;
            if ((length & 0xc0) == 0xc0)
            {
                if (offset >= data.Length ||
                    ((length & 0x3f) << 8 | data[offset]) >= data.Length)
                    throw new IOException("Некорректное DNS-имя ответа");
                offset++;
                return;
            }
            if (length > 63 || offset + length > data.Length) break;
            offset += length;
        }
        throw new IOException("Некорректное DNS-имя ответа");
    }
}
