/*
 * Tests the probe's DNS query building and reply parsing, its URL rule and command-line quoting.
 * Replies are made by copying the query and appending records, then altered to check what the
 * parser refuses.
 */
using System.Net;

namespace QuaroMex.Agent.Tests;

public sealed class VpnTrafficProbeTests
{
    /// <summary>
    /// Built once with id 0x1234 and shared, so every reply is checked against the same id and
    /// question.
    /// </summary>
    private static readonly byte[] Query = VpnTrafficProbe.CreateQuery("probe.example", 0x1234);

    /// <summary>
    /// The reply to Query: a CNAME record, skipped by its length, then an A record.
    /// </summary>
    private static byte[] Answer()
    {
        // Copying the query keeps its id and question, which the reply must match.
        var response = Query.ToArray();
        response[2] = 0x81;
        response[3] = 0x80;
        response[7] = 2;
        byte[] cname = [0xc0, 0x0c, 0, 5, 0, 1, 0, 0, 0, 60, 0, 2, 0xc0, 0x0c];
        byte[] address = [0xc0, 0x0c, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 192, 0, 2, 7];
        return [.. response, .. cname, .. address];
    }

    [Fact]
    public void ParseResponse_readsTheAddressOfAMatchingAnswer()
    {
        Assert.Equal([IPAddress.Parse("192.0.2.7")], VpnTrafficProbe.ParseResponse(Query, Answer()));
    }

    [Fact]
    public void ParseResponse_refusesAnotherIdAndATruncatedRecord()
    {
        var otherId = Answer();
        // Flipping every bit of the second byte changes the id, so the reply no longer matches
        // Query.
        otherId[1] ^= 0xff;
        Assert.Throws<IOException>(() => VpnTrafficProbe.ParseResponse(Query, otherId));
        var truncated = Answer();
        // Dropping the last two bytes leaves the final record shorter than its stated length.
        Assert.Throws<IOException>(() => VpnTrafficProbe.ParseResponse(Query, truncated.AsSpan(0, truncated.Length - 2)));
    }

    [Fact]
    public void CreateQuery_refusesABadName()
    {
        Assert.Throws<InvalidDataException>(() => VpnTrafficProbe.CreateQuery("probe_host.example", 1));
    }

    [Fact]
    public void ValidateUrl_needsHttpsAndADnsName()
    {
        Assert.Equal("probe.example", VpnTrafficProbe.ValidateUrl("https://probe.example/check").Host);
        Assert.Throws<InvalidDataException>(() => VpnTrafficProbe.ValidateUrl("http://probe.example/check"));
        Assert.Throws<InvalidDataException>(() => VpnTrafficProbe.ValidateUrl("https://192.0.2.7/check"));
    }

    [Fact]
    public void Quote_escapesQuotesAndTrailingBackslashes()
    {
        // A backslash before a quote is doubled and the quote is escaped, leaving three
        // backslashes before it. A trailing backslash is doubled so it cannot escape the closing
        // quote.
        Assert.Equal("\"a\\\\\\\"b\"", OwnedCommand.Quote("a\\\"b"));
        Assert.Equal("\"C:\\dir\\\\\"", OwnedCommand.Quote("C:\\dir\\"));
        Assert.Equal("\"C:\\Program Files\\x.exe\"", OwnedCommand.Quote("C:\\Program Files\\x.exe"));
    }
}
